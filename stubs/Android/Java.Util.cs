// Stand-in for Java.Util (java.util.Locale, from the process culture).
using System.Globalization;

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		readonly CultureInfo culture;
		Locale(CultureInfo culture) { this.culture = culture; }
		public static Locale Default => new Locale(CultureInfo.CurrentCulture);
		public string Country => culture.Name.Contains('-') ? culture.Name.Substring(culture.Name.IndexOf('-') + 1).ToUpperInvariant() : "";
		public override string ToString() => culture.Name.Replace('-', '_');
	}
}

// Stand-in for Java.Util (java.util.Locale, from the process culture; a phone always has a language and country, en_US when the culture has none).
using System.Globalization;

namespace Java.Util
{
	public sealed class Locale : Java.Lang.Object
	{
		readonly string name;
		Locale(string name) { this.name = name; }
		public static Locale Default => new Locale(CultureInfo.CurrentCulture.Name.Contains('-') ? CultureInfo.CurrentCulture.Name : "en-US");
		public string Country => name.Substring(name.IndexOf('-') + 1).ToUpperInvariant();
		public override string ToString() => name.Replace('-', '_');
	}
}

/*
 * One shared ResourceManager reads texts by key from this assembly's embedded
 * com.torrolix.mobile.resources.Strings table, and both GetString overloads go through it.
 */
using System.Globalization;
using System.Resources;

namespace com.torrolix.mobile.resources
{
	/// <summary>
	/// The app's texts, from the string table Strings.resx.
	/// </summary>
	public static class StringResourceAccessor
	{
		public static ResourceManager ResourceManager { get; } = new ResourceManager("com.torrolix.mobile.resources.Strings", typeof(StringResourceAccessor).Assembly);

		public static string GetString(string key) => GetString(key, null);

		/// <summary>
		/// A null key gives null without reaching ResourceManager, which would throw for it; a null
		/// culture means the current UI culture.
		/// </summary>
		public static string GetString(string key, CultureInfo culture) => key == null ? null : ResourceManager.GetString(key, culture);
	}
}

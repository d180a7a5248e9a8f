// Stand-in for Android.Webkit (WebView, its clients and settings, cookies, mime types).
using System.Collections.Generic;

namespace Android.Webkit
{
	public class MimeTypeMap : Java.Lang.Object
	{
		static readonly Dictionary<string, string> types = new Dictionary<string, string>
		{
			["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["pdf"] = "application/pdf",
			["txt"] = "text/plain", ["html"] = "text/html", ["htm"] = "text/html", ["json"] = "application/json", ["xml"] = "text/xml",
		};
		public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
		public string GetMimeTypeFromExtension(string extension) => extension != null && types.TryGetValue(extension.ToLowerInvariant(), out var t) ? t : null;
	}
}

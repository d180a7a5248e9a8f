// Stand-in for Android.Webkit (WebView keeping its URL, history and clients; its settings; cookies; mime types).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Webkit
{
	public enum ClientError { Unknown = -1 }
	public enum MixedContentHandling { AlwaysAllow = 0, CompatibilityMode = 2 }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute { }

	public class WebView : AbsoluteLayout
	{
		WebViewClient client;
		readonly List<string> history = new List<string>();
		int index = -1;
		// The objects the page's JavaScript sees, by name.
		internal readonly Dictionary<string, Java.Lang.Object> JavascriptInterfaces = new Dictionary<string, Java.Lang.Object>();
		public WebView(Context context) : base(context) { }
		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs) { }
		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		public string Title { get; internal set; }
		internal WebViewClient Client => client;
		internal WebChromeClient ChromeClient { get; private set; }
		internal bool IsDestroyed { get; private set; }
		internal bool IsPaused { get; private set; }
		public void SetWebViewClient(WebViewClient client) => this.client = client;
		public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;
		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;
		public void LoadUrl(string url) => LoadUrl(url, null);
		public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
		{
			if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return;
			Device.Post(() => Navigate(url, true));
		}
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) => Device.Post(() => Navigate(baseUrl ?? "about:blank", true));
		public void Reload() { if (Url != null) Device.Post(() => Navigate(Url, false)); }
		public bool CanGoBack() => index > 0;
		public void GoBack() { if (CanGoBack()) { index--; Device.Post(() => Navigate(history[index], false)); } }
		public void ClearHistory() { if (index >= 0) { history.RemoveRange(0, index); index = 0; } }
		public WebBackForwardList CopyBackForwardList() => new WebBackForwardList(history.Select(u => new WebHistoryItem(u)).ToList(), index);
		public void ClearCache(bool includeDiskFiles) { }
		public void ClearFormData() { }
		public void OnPause() => IsPaused = true;
		public void OnResume() => IsPaused = false;
		public void Destroy() => IsDestroyed = true;
		// A link or redirect the page follows: the client may take it over.
		internal void Follow(string url)
		{
			if (client != null && (client.ShouldOverrideUrlLoading(this, url) || client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url)))) return;
			Navigate(url, true);
		}
		// Plain navigation: the URL becomes current and the client hears the page start and finish.
		internal void Navigate(string url, bool addToHistory)
		{
			if (IsDestroyed) return;
			if (addToHistory)
			{
				if (index < history.Count - 1) history.RemoveRange(index + 1, history.Count - index - 1);
				history.Add(url);
				index = history.Count - 1;
			}
			Url = url;
			client?.OnPageStarted(this, url, null);
			client?.OnPageFinished(this, url);
		}
	}

	public class WebViewClient : Java.Lang.Object
	{
		public WebViewClient() { }
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
		public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnLoadResource(WebView view, string url) { }
		public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) => null;
		public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public virtual void OnShowCustomView(View view, ICustomViewCallback callback) { }
		public virtual void OnHideCustomView() { }
		public interface ICustomViewCallback : IJavaObject { void OnCustomViewHidden(); }
	}

	public interface IWebResourceRequest : IJavaObject { Net.Uri Url { get; } }
	sealed class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
	{
		public WebResourceRequest(string url) { Url = Net.Uri.Parse(url); }
		public Net.Uri Url { get; }
	}

	public class WebResourceResponse : Java.Lang.Object
	{
		public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Encoding = encoding; Data = data; }
		public string MimeType { get; set; }
		internal string Encoding { get; set; }
		internal Stream Data { get; set; }
		public IDictionary<string, string> ResponseHeaders { get; set; }
	}

	public class WebBackForwardList : Java.Lang.Object
	{
		readonly IList<WebHistoryItem> items;
		internal WebBackForwardList(IList<WebHistoryItem> items, int currentIndex) { this.items = items; CurrentIndex = currentIndex; }
		internal int CurrentIndex { get; }
		public WebHistoryItem GetItemAtIndex(int index) => index >= 0 && index < items.Count ? items[index] : null;
	}
	public class WebHistoryItem : Java.Lang.Object
	{
		internal WebHistoryItem(string url) { Url = url; }
		public string Url { get; }
	}

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool SaveFormData { get; set; }
		public bool SavePassword { get; set; }
		public bool SafeBrowsingEnabled { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; }
		public bool LoadWithOverviewMode { get; set; }
		public bool UseWideViewPort { get; set; }
		public string DefaultTextEncodingName { get; set; }
		public MixedContentHandling MixedContentMode { get; set; }
		internal LayoutAlgorithm Layout { get; private set; }
		internal bool SupportZoom { get; private set; }
		public void SetLayoutAlgorithm(LayoutAlgorithm l) => Layout = l;
		public void SetSupportZoom(bool support) => SupportZoom = support;
		public sealed class LayoutAlgorithm : Java.Lang.Object { public static LayoutAlgorithm SingleColumn { get; } = new LayoutAlgorithm(); }
	}

	// Cookies of the web views (and of whoever asks by URL), in one container.
	public abstract class CookieManager : Java.Lang.Object
	{
		public static CookieManager Instance { get; } = new Jar();
		internal readonly CookieContainer Cookies = new CookieContainer();
		internal bool AcceptCookie { get; private set; } = true;
		public void SetAcceptCookie(bool accept) => AcceptCookie = accept;
		public void SetCookie(string url, string value)
		{
			if (!AcceptCookie || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return;
			try { Cookies.SetCookies(u, value.Replace(",", "%2C")); } catch (CookieException) { }
		}
		public string GetCookie(string url)
		{
			if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
			var h = Cookies.GetCookieHeader(u);
			return h.Length == 0 ? null : h;
		}
		public void RemoveAllCookie() { foreach (Cookie c in Cookies.GetAllCookies()) c.Expired = true; }
		sealed class Jar : CookieManager { }
	}

	public sealed class CookieSyncManager : Java.Lang.Object
	{
		public static CookieSyncManager Instance { get; } = new CookieSyncManager();
		public void StartSync() { }
		public void StopSync() { }
		public void Sync() { }
	}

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

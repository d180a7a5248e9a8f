// Stand-in for Android.Webkit (WebView loading pages over HTTP, keeping their text, links and forms, running their script in Jint; settings; cookies; mime types).
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Android.Webkit
{
	public enum ClientError { Unknown = -1 }
	public enum MixedContentHandling { AlwaysAllow = 0, CompatibilityMode = 2 }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class JavascriptInterfaceAttribute : Attribute { }

	public class WebView : AbsoluteLayout
	{
		static readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = CookieManager.Instance.Cookies, AllowAutoRedirect = false });
		WebViewClient client;
		readonly List<string> history = new List<string>();
		int index = -1;
		Engine engine;
		// The objects the page's JavaScript sees, by name.
		internal readonly Dictionary<string, Java.Lang.Object> JavascriptInterfaces = new Dictionary<string, Java.Lang.Object>();
		public WebView(Context context) : base(context) { }
		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// defStyleAttr, defStyleRes and privateBrowsing are ignored in this stub. On Android they
		/// choose the default style attributes and private browsing.
		/// </summary>
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs) { }
		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		public string Title { get; internal set; }
		// The page shown: its text, links and forms.
		internal WebPage Page { get; private set; }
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
			// A javascript: URL runs here whatever Settings.JavaScriptEnabled says. On Android
			// nothing runs while JavaScript is disabled, which is its default.
			if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) Device.Post(() => RunScript(url.Substring(11)));
			else Device.Post(() => Navigate(url, true, additionalHttpHeaders));
		}
		/// <summary>
		/// The encoding and historyUrl are ignored in this stub, so the history gets the base URL.
		/// Android records historyUrl as the entry instead, or about:blank when it is null.
		/// </summary>
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) =>
			Device.Post(() => Navigate(baseUrl ?? "about:blank", true, null, data ?? "", mimeType ?? "text/html"));
		public void Reload() { if (Url != null) Device.Post(() => Navigate(Url, false)); }
		public bool CanGoBack() => index > 0;
		public void GoBack() { if (CanGoBack()) { index--; Device.Post(() => Navigate(history[index], false)); } }
		public void ClearHistory() { if (index >= 0) { history.RemoveRange(0, index); index = 0; } }
		public WebBackForwardList CopyBackForwardList() => new WebBackForwardList(history.Select(u => new WebHistoryItem(u)).ToList(), index);
		/// <summary>
		/// Both do nothing in this stub, unlike Android, which clears the resource cache and the
		/// saved form data.
		/// </summary>
		public void ClearCache(bool includeDiskFiles) { }
		public void ClearFormData() { }
		public void OnPause() => IsPaused = true;
		public void OnResume() => IsPaused = false;
		public void Destroy() => IsDestroyed = true;

		// A link or form the page follows: the client may take it over; javascript: links run in the page.
		internal void Follow(string url)
		{
			if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) { RunScript(url.Substring(11)); return; }
			if (client != null && client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) return;
			Navigate(url, true);
		}

		// The page's first form sent (GET), its first visible field holding the given text.
		internal void SubmitForm(string text)
		{
			var form = Page?.Forms.FirstOrDefault() ?? throw new InvalidOperationException("the page has no form");
			if (!string.Equals(form.Method, "get", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("only GET forms are sent");
			// "name=value name2=value2" fills those inputs (a check box is ticked by any value but an empty one); other text goes into the first visible input.
			var named = Regex.Matches(text, "(?:^|\\s)([\\w.-]+)=").Cast<Match>().ToList();
			var values = named.Count > 0 && named[0].Index == 0 && named.All(m => form.Inputs.Any(i => i.Name == m.Groups[1].Value))
				? named.Select((m, k) => (Name: m.Groups[1].Value, Value: text.Substring(m.Index + m.Length, (k + 1 < named.Count ? named[k + 1].Index : text.Length) - m.Index - m.Length).Trim())).ToDictionary(x => x.Name, x => x.Value) : null;
			bool filled = values != null;
			var fields = form.Inputs.Select(i => (i.Name, Value: values != null && values.TryGetValue(i.Name, out var v) ? (i.Type == "checkbox" ? (v.Length > 0 ? "on" : null) : v)
				: !filled && i.Type != "hidden" && (filled = true) ? text : i.Value)).Where(f => f.Value != null).ToList();
			var query = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Name) + "=" + Uri.EscapeDataString(f.Value)));
			var action = form.Action.Split('#')[0];
			Follow(action + (action.Contains('?') ? "&" : "?") + query);
		}

		// Loads a URL (or shows the given content): the client hears the page start, redirects it may take over, and the page finish.
		internal void Navigate(string url, bool addToHistory, IDictionary<string, string> headers = null, string content = null, string type = "text/html")
		{
			if (IsDestroyed) return;
			client?.OnPageStarted(this, url, null);
			try
			{
				for (int hops = 0; content == null; hops++)
				{
					var scheme = url.Split(':')[0].ToLowerInvariant();
					if (scheme == "http" || scheme == "https")
					{
						var request = new HttpRequestMessage(HttpMethod.Get, url);
						foreach (var h in headers ?? new Dictionary<string, string>()) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
						// Only the page itself is fetched, by GET. This stub never calls the
						// client's ShouldInterceptRequest or OnLoadResource, which Android calls
						// for the requests a page makes.
						using var response = http.Send(request);
						if ((int)response.StatusCode / 100 == 3 && response.Headers.Location != null && hops < 10)
						{
							url = new Uri(new Uri(url), response.Headers.Location).ToString();
							headers = null;
							if (client != null && client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) return;
							continue;
						}
						content = response.Content.ReadAsStringAsync().Result;
						type = response.Content.Headers.ContentType?.MediaType ?? "text/html";
					}
					else if (scheme == "file")
					{
						var path = new Uri(url).LocalPath;
						type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(System.IO.Path.GetExtension(path).TrimStart('.')) ?? "text/html";
						content = File.ReadAllText(path);
					}
					else if (scheme == "about") content = "";
					else throw new IOException("net::ERR_UNKNOWN_URL_SCHEME");
				}
			}
			catch (Exception e) when (e is HttpRequestException || e is IOException || e is UnauthorizedAccessException)
			{
				// Every failure is reported as ClientError.Unknown here. Android passes a specific
				// code, such as one for a failed host lookup or a failed connection.
				client?.OnReceivedError(this, ClientError.Unknown, e.Message, url);
				content = "Webpage not available\n" + url + "\n" + e.Message;
				type = "text/plain";
			}
			if (addToHistory)
			{
				if (index < history.Count - 1) history.RemoveRange(index + 1, history.Count - index - 1);
				history.Add(url);
				index = history.Count - 1;
			}
			else if (index >= 0) history[index] = url;
			Url = url;
			Page = WebPage.Parse(content, type, url);
			Title = Page.Title;
			engine = null;
			client?.OnPageFinished(this, url);
		}

		// Runs script in the page: document.body.innerText is the page's text, and the added interfaces are globals (window.NAME).
		internal string RunScript(string code)
		{
			try
			{
				if (engine == null)
				{
					engine = new Engine();
					engine.SetValue("__text", Page?.Text ?? "").SetValue("__title", Page?.Title ?? "").SetValue("__url", Url ?? "");
					// Here document is a plain object, not a DOM: it holds the title,
					// body.innerText and location.href as they were when the engine was made.
					// Android's scripts see the page's live DOM.
					engine.Execute("var window = this; var document = { title: __title, body: { innerText: __text }, location: { href: __url } }; var location = document.location;");
					foreach (var kv in JavascriptInterfaces) engine.SetValue(kv.Key, Bridge(engine, kv.Value));
				}
				var result = engine.Execute(code).GetCompletionValue();
				return result.IsUndefined() || result.IsNull() ? null : result.ToString();
			}
			catch (Exception e) when (e is JavaScriptException || e is Jint.Parser.ParserException)
			{
				Util.Log.Debug("chromium", "Uncaught " + e.Message);
				return null;
			}
		}

		// The methods marked [JavascriptInterface] or [Export], called on a worker thread as Android's bridge does, the script waiting.
		static ObjectInstance Bridge(Engine engine, Java.Lang.Object target)
		{
			var o = engine.Object.Construct(Arguments.Empty);
			foreach (var m in target.GetType().GetMethods().Where(m => m.IsDefined(typeof(JavascriptInterfaceAttribute)) || m.IsDefined(typeof(Java.Interop.ExportAttribute))))
			{
				if (o.HasOwnProperty(m.Name)) continue;
				var ps = m.GetParameters();
				o.FastAddProperty(m.Name, new ClrFunctionInstance(engine, (self, args) =>
				{
					var values = new object[ps.Length];
					for (int i = 0; i < ps.Length; i++)
					{
						var v = i < args.Length && !args[i].IsUndefined() && !args[i].IsNull() ? args[i].ToObject() : null;
						var t = ps[i].ParameterType;
						values[i] = t == typeof(string) ? (v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture))
							: t == typeof(Java.Lang.String) ? (v == null ? null : new Java.Lang.String(Convert.ToString(v, CultureInfo.InvariantCulture)))
							: v != null && t.IsPrimitive ? Convert.ChangeType(v, t, CultureInfo.InvariantCulture) : v;
					}
					object result = null;
					try { result = Task.Run(() => m.Invoke(target, values)).GetAwaiter().GetResult(); }
					catch (TargetInvocationException e) { lock (Device.Errors) Device.Errors.Add(e.InnerException); }
					return result == null ? JsValue.Undefined : JsValue.FromObject(engine, result is Java.Lang.String js ? js.ToString() : result);
				}, ps.Length), true, false, true);
			}
			return o;
		}
	}

	// A loaded page as a reader sees it: title, text, links and forms.
	sealed class WebPage
	{
		public string Title, Text;
		public readonly List<(string Text, string Href)> Links = new List<(string, string)>();
		public readonly List<Form> Forms = new List<Form>();
		public sealed class Form
		{
			public string Action, Method;
			public readonly List<(string Name, string Type, string Value)> Inputs = new List<(string, string, string)>();
		}
		static string Attr(string tag, string name) => Regex.Match(tag, "\\b" + name + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase) is { Success: true } m
			? WebUtility.HtmlDecode(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value) : null;
		static string Plain(string html)
		{
			html = Regex.Replace(html, "<(br|hr|/?(p|div|h[1-6]|li|tr|table|ul|ol|form|pre|label|button|section|header|footer))\\b[^>]*>", "\n", RegexOptions.IgnoreCase);
			html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));
			return string.Join("\n", html.Split('\n').Select(l => Regex.Replace(l, "\\s+", " ").Trim()).Where(l => l.Length > 0));
		}
		static string Absolute(string baseUrl, string href) =>
			href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) || !Uri.TryCreate(b, href, out var u) ? href : u.ToString();

		public static WebPage Parse(string content, string type, string url)
		{
			var page = new WebPage();
			if (!type.Contains("html")) { page.Text = type.StartsWith("text/") || type.Contains("json") || type.Contains("xml") ? content.Trim() : "(" + type + ")"; return page; }
			var title = Regex.Match(content, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			page.Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : null;
			var body = Regex.Replace(content, "<!--.*?-->|<(script|style|head)\\b.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			page.Text = Plain(body);
			foreach (Match a in Regex.Matches(body, "(<a\\b[^>]*>)(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
				if (Attr(a.Groups[1].Value, "href") is string href) page.Links.Add((Plain(a.Groups[2].Value), Absolute(url, href)));
			foreach (Match f in Regex.Matches(body, "(<form\\b[^>]*>)(.*?)</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
			{
				var form = new Form { Action = Absolute(url, Attr(f.Groups[1].Value, "action") ?? url), Method = Attr(f.Groups[1].Value, "method") ?? "get" };
				foreach (Match i in Regex.Matches(f.Groups[2].Value, "<input\\b[^>]*>", RegexOptions.IgnoreCase))
				{
					var t = (Attr(i.Value, "type") ?? "text").ToLowerInvariant();
					if (Attr(i.Value, "name") is string name && t != "submit" && t != "button" && t != "image" && t != "reset")
						// A check box is sent only when ticked, as a browser does.
						form.Inputs.Add((name, t, t == "checkbox" ? (Regex.IsMatch(i.Value, "\\bchecked\\b", RegexOptions.IgnoreCase) ? Attr(i.Value, "value") ?? "on" : null) : Attr(i.Value, "value") ?? ""));
				}
				page.Forms.Add(form);
			}
			return page;
		}
	}

	public class WebViewClient : Java.Lang.Object
	{
		public WebViewClient() { }
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());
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
		/// <summary>
		/// These settings only store their values. This stub's WebView reads none of them, while on
		/// Android they change how pages load and run.
		/// </summary>
		public bool JavaScriptEnabled { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool SaveFormData { get; set; }
		public bool SavePassword { get; set; }
		/// <summary>
		/// Starts false here, while Android turns Safe Browsing on by default where the device
		/// supports it.
		/// </summary>
		public bool SafeBrowsingEnabled { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; }
		public bool LoadWithOverviewMode { get; set; }
		public bool UseWideViewPort { get; set; }
		/// <summary>
		/// Starts null here; Android's default is UTF-8.
		/// </summary>
		public string DefaultTextEncodingName { get; set; }
		/// <summary>
		/// Starts as AlwaysAllow here (the enum's zero). Android starts with mixed content never
		/// allowed, a mode this enum lacks.
		/// </summary>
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
		/// <summary>
		/// Only these ten extensions are known, so other extensions give null here. Android's map
		/// knows many more types.
		/// </summary>
		static readonly Dictionary<string, string> types = new Dictionary<string, string>
		{
			["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["pdf"] = "application/pdf",
			["txt"] = "text/plain", ["html"] = "text/html", ["htm"] = "text/html", ["json"] = "application/json", ["xml"] = "text/xml",
		};
		public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
		public string GetMimeTypeFromExtension(string extension) => extension != null && types.TryGetValue(extension.ToLowerInvariant(), out var t) ? t : null;
	}
}

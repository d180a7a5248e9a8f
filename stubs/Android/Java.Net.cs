// Stand-in for Java.Net (URL connections over HttpClient, the cookie handler they consult, URLEncoder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Android.Runtime;

namespace Java.Net
{
	public enum HttpStatus { Ok = 200, MovedPerm = 301, MovedTemp = 302 }

	public class URI : Java.Lang.Object
	{
		readonly string text;
		internal URI(string str) { text = str; }
		public override string ToString() => text;
	}

	public class URL : Java.Lang.Object
	{
		readonly Uri uri;
		public URL(string spec) { uri = new Uri(spec); }
		public URL(URL context, string spec) { uri = new Uri(context.uri, spec); }
		public URLConnection OpenConnection() => new HttpURLConnection(this);
		public string ToExternalForm() => uri.AbsoluteUri;
	}

	public class URLConnection : Java.Lang.Object
	{
		private protected readonly URL url;
		private protected readonly Dictionary<string, IList<string>> requestProperties = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
		private protected HttpResponseMessage response;
		byte[] body;
		internal URLConnection(URL url) { this.url = url; }
		public int ConnectTimeout { get; set; }
		public int ReadTimeout { get; set; }
		public void SetRequestProperty(string key, string value) => requestProperties[key] = new List<string> { value };
		// Sends the GET on first need; cookies come from and go to CookieHandler.Default, as java.net does.
		private protected HttpResponseMessage Response
		{
			get
			{
				if (response != null) return response;
				var handler = new HttpClientHandler { AllowAutoRedirect = FollowRedirects, UseCookies = false };
				// java.net applies the connect and read timeouts separately, with 0 meaning no
				// limit; here their sum caps the whole request, and 100000 ms is used when that
				// sum is 0.
				using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(ConnectTimeout + ReadTimeout > 0 ? ConnectTimeout + ReadTimeout : 100000) };
				var request = new HttpRequestMessage(HttpMethod.Get, url.ToExternalForm());
				foreach (var p in requestProperties) request.Headers.TryAddWithoutValidation(p.Key, p.Value);
				var cookies = CookieHandler.Default?.Get(new URI(url.ToExternalForm()), requestProperties);
				if (cookies != null && cookies.TryGetValue("Cookie", out var c)) request.Headers.TryAddWithoutValidation("Cookie", string.Join(" ", c));
				try { response = client.Send(request); }
				catch (HttpRequestException e) { throw new Java.IO.IOException(e.Message); }
				catch (System.Threading.Tasks.TaskCanceledException e) { throw new SocketTimeoutException(e.Message); }
				body = response.Content.ReadAsByteArrayAsync().Result;
				CookieHandler.Default?.Put(new URI(url.ToExternalForm()), response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => (IList<string>)h.Value.ToList()));
				return response;
			}
		}
		private protected virtual bool FollowRedirects => true;
		public string ContentType => Response.Content.Headers.ContentType?.ToString();
		public string ContentEncoding => Response.Content.Headers.ContentEncoding.FirstOrDefault();
		public int ContentLength => (int)(Response.Content.Headers.ContentLength ?? -1);
		public Stream InputStream { get { var r = Response; if ((int)r.StatusCode >= 400) throw new Java.IO.FileNotFoundException(url.ToExternalForm()); return new MemoryStream(body); } }
		public string GetHeaderField(string name)
		{
			var r = Response;
			if (r.Headers.TryGetValues(name, out var v) || r.Content.Headers.TryGetValues(name, out v)) return v.LastOrDefault();
			return null;
		}
	}

	public class HttpURLConnection : URLConnection
	{
		internal HttpURLConnection(URL url) : base(url) { }
		public bool InstanceFollowRedirects { get; set; } = true;
		private protected override bool FollowRedirects => InstanceFollowRedirects;
		public HttpStatus ResponseCode => (HttpStatus)(int)Response.StatusCode;
		public void Disconnect() { response?.Dispose(); }
	}

	public class SocketTimeoutException : Java.IO.IOException { public SocketTimeoutException(string message) : base(message) { } }

	public class URLEncoder : Java.Lang.Object
	{
		/// <summary>
		/// The charset argument is ignored. '*' comes out escaped and '~' unescaped here, while
		/// Java's URLEncoder does the reverse.
		/// </summary>
		public static string Encode(string s, string enc) => Uri.EscapeDataString(s).Replace("%20", "+");
	}

	public interface ICookiePolicy : IJavaObject { }
	public interface ICookieStore : IJavaObject
	{
		IList<HttpCookie> Cookies { get; }
		bool RemoveAll();
	}
	public sealed class HttpCookie : Java.Lang.Object
	{
		internal HttpCookie(string name, string value) { Name = name; Value = value; }
		public string Name { get; }
		public string Value { get; set; }
		public string Domain { get; set; }
	}

	public abstract class CookieHandler : Java.Lang.Object
	{
		public static CookieHandler Default { get; set; }
		public abstract IDictionary<string, IList<string>> Get(URI uri, IDictionary<string, IList<string>> requestHeaders);
		public abstract void Put(URI uri, IDictionary<string, IList<string>> responseHeaders);
	}

	public class CookieManager : CookieHandler
	{
		public CookieManager() : this(null, null) { }
		/// <summary>
		/// The policy argument is ignored, while java.net's CookieManager applies it.
		/// </summary>
		public CookieManager(ICookieStore store, ICookiePolicy cookiePolicy) { CookieStore = store ?? new Store(); }
		public virtual ICookieStore CookieStore { get; }
		public override IDictionary<string, IList<string>> Get(URI uri, IDictionary<string, IList<string>> requestHeaders)
		{
			var host = new Uri(uri.ToString()).Host;
			var list = CookieStore.Cookies.Where(c => c.Domain == null || host.EndsWith(c.Domain.TrimStart('.'))).Select(c => c.Name + "=" + c.Value).ToList();
			return new Dictionary<string, IList<string>> { ["Cookie"] = list.Count == 0 ? new List<string>() : new List<string> { string.Join("; ", list) } };
		}
		public override void Put(URI uri, IDictionary<string, IList<string>> responseHeaders)
		{
			var host = new Uri(uri.ToString()).Host;
			foreach (var h in responseHeaders.Where(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
				foreach (var v in h.Value)
				{
					// Only the name=value before the first ';' is kept, and the cookie is bound to
					// the response host, so Domain, Path, Expires and Max-Age have no effect,
					// unlike java.net.
					var pair = v.Split(';')[0].Split('=', 2);
					if (pair.Length != 2) continue;
					CookieStore.Cookies.Remove(CookieStore.Cookies.FirstOrDefault(c => c.Name == pair[0].Trim() && c.Domain == host));
					CookieStore.Cookies.Add(new HttpCookie(pair[0].Trim(), pair[1].Trim()) { Domain = host });
				}
		}
		sealed class Store : Java.Lang.Object, ICookieStore
		{
			public IList<HttpCookie> Cookies { get; } = new List<HttpCookie>();
			public bool RemoveAll() { var any = Cookies.Count > 0; Cookies.Clear(); return any; }
		}
	}
}

/*
 * Connects java.net cookie handling to the WebView's cookie store, so HTTP connections and the
 * WebView see the same cookies. Put copies every Set-Cookie and Set-Cookie2 value from a response
 * into the Android.Webkit cookie manager for that URI. Get reads the WebView's cookie string back
 * as a Cookie request header. Both constructors give the base class a null store and bind to the
 * Android.Webkit.CookieManager singleton. Reading CookieStore throws, so the webkit manager is the
 * only store.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using Android.Webkit;
using Android.Content;
using Java.Net;
using Java.Lang;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public class WebkitCookieManagerProxy : Java.Net.CookieManager
    {
        private Android.Webkit.CookieManager webkitCookieManager;

        public WebkitCookieManagerProxy()
            : base(null, null)
        {
            webkitCookieManager = Android.Webkit.CookieManager.Instance;
        }

        /// <summary>
        /// The store argument is ignored and null is passed instead, but the cookie policy is
        /// passed through to the base class.
        /// </summary>
        public WebkitCookieManagerProxy(ICookieStore store, ICookiePolicy cookiePolicy)
            : base(null, cookiePolicy)
        {
            webkitCookieManager = Android.Webkit.CookieManager.Instance;
        }

        public override void Put(URI uri, IDictionary<string, IList<string>> responseHeaders)
        {
            // Null input is ignored without an error, whereas Get throws on null input.
            if (uri == null || responseHeaders == null)
            {
                return;
            }

            string url = uri.ToString();

            foreach (string headerKey in responseHeaders.Keys)
            {
                // Header names are matched case-insensitively, and null keys are skipped.
                if (headerKey != null && (string.Compare(headerKey, "Set-Cookie2", StringComparison.OrdinalIgnoreCase) == 0 ||
                                          string.Compare(headerKey, "Set-Cookie", StringComparison.OrdinalIgnoreCase) == 0))
                {
                    foreach (string headerValue in responseHeaders[headerKey])
                    {
                        Utilities.WriteLine("Set cookie {0}", url);
                        // Each header value is set on its own against the full URI string.
                        webkitCookieManager.SetCookie(url, headerValue);
                    }
                }
            }
        }

        public override IDictionary<string, IList<string>> Get(URI uri, IDictionary<string, IList<string>> requestHeaders)
        {
            if (uri == null || requestHeaders == null)
            {
                throw new System.ArgumentException("Argument is null");
            }

            string url = uri.ToString();

            Dictionary<string, IList<string>> cookieMap = new Dictionary<string, IList<string>>();

            try
            {
                string cookie = webkitCookieManager.GetCookie(url);
                if (cookie != null)
                {
                    Utilities.WriteLine("Return cookie for {0}", url);
                    // Splitting on spaces turns "a=1; b=2" into "a=1;" and "b=2", both listed
                    // under one Cookie key.
                    List<string> cookies = (cookie.Split(' ')).ToList();
                    cookieMap.Add("Cookie", cookies);
                }
            }
            catch (System.Exception e)
            {
                Utilities.WriteLine("Exception: {0}", e.Message);
                Utilities.WriteLine("Exception stack: {0}", e.StackTrace);
            }

            // Returns an empty map when the WebView has no cookie for the URL or the lookup threw.
            return cookieMap;
        }

        public override ICookieStore CookieStore
        {
            get
            {
                // Throws on any read of the store.
                throw new System.FieldAccessException();
            }
        }  
    }
}

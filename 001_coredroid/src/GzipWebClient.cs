/*
 * Adds a lang query parameter, the shared cookie container and the authentication token header to
 * each request this WebClient builds.
 */
using System;
using System.Net;
using System.Collections.Specialized ;
using System.Web;

namespace com.torrolix.mobile.core
{
	public class GzipWebClient : WebClient
	{
		protected override WebRequest GetWebRequest (Uri address)
		{
			UriBuilder ub = new UriBuilder (address);
			// This is a substring test on the whole query, so "?language=x" also counts as already
			// present.
			if (!address.Query.Contains ("lang")) {
				NameValueCollection nvc = HttpUtility.ParseQueryString (ub.Query);
				nvc ["lang"] = Constants.DEVICE_LANG;
				// The parsed collection's ToString re-encodes the merged query, e.g. "a=1" becomes
				// "a=1&lang=…".
				ub.Query = nvc.ToString ();
			}
			WebRequest request = base.GetWebRequest (ub.Uri);
			if (request is HttpWebRequest) {
				((HttpWebRequest)request).AllowAutoRedirect = true;
				((HttpWebRequest)request).CookieContainer = Utilities.CookieContainer;
				// The header is sent only once login has stored a token.
				if (!String.IsNullOrEmpty (Utilities.LoginInfo.AuthenticationToken)) {
					request.Headers.Add("X-Torrolix-AuthenticationToken", Utilities.LoginInfo.AuthenticationToken);
				}
			}

			return request;
		}
	}
}

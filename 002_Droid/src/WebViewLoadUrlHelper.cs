/*
 * Loads a URL into a WebView, optionally adding a language parameter and the signed-in user's
 * authentication token as a request header and/or URL parameter. Token handling needs a web view,
 * a URL and a token. Unless onlyForUrlsStartingWithWLBaseUrl is false, the URL must also start
 * with the current target's base URL. Every other case loads the URL unchanged.
 */
using System;
using Android.Webkit;
using System.Collections.Generic;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{

    public static class WebViewLoadUrlHelper
    {
        /// <summary>
        /// Tells each channel what to do with the token: add it, strip it, or keep the URL or
        /// headers as given.
        /// </summary>
        public enum authenticationAction
        {
            ADD_AUTH,
            REMOVE_AUTH,
            LEAVE_AS_IS
        }
        /// <param name="webView"></param>
        /// <param name="urlToLoad"></param>
        /// <param name="authTokenInHeadersAction">Default ADD_AUTH</param>
        /// <param name="authTokenInUrlAction">Default ADD_AUTH</param>
        /// <param name="onlyForUrlsStartingWithWLBaseUrl">Default true - only perform auth/noauth for urls inside WL Base URL scope</param>
        public static void LoadUrlWithAuthentication(ref WebView webView, string urlToLoad,
            authenticationAction authTokenInHeadersAction = authenticationAction.ADD_AUTH,
            authenticationAction authTokenInUrlAction = authenticationAction.ADD_AUTH,
            bool onlyForUrlsStartingWithWLBaseUrl = true)
        {
            string url = urlToLoad;

            // Without a token there is nothing to add or strip, so the raw URL is loaded below.
            if (webView != null && !string.IsNullOrEmpty(urlToLoad) && !string.IsNullOrEmpty(com.torrolix.mobile.core.Utilities.LoginInfo.AuthenticationToken))
            {
                //Note: It may be an url not intended to be encrypted. Only use on urls pointing to exposed service, otherwise (currently) leave as is
                if ((urlToLoad.StartsWith(com.torrolix.mobile.core.AppTargetSelector.Instance.CurrentTarget.BaseURL, StringComparison.Ordinal) && onlyForUrlsStartingWithWLBaseUrl) || !onlyForUrlsStartingWithWLBaseUrl)
                {
                    // Within scope, which means an ordinal, case-sensitive prefix match on the
                    // base URL or any URL when the flag is false, the language parameter is added
                    // before the token is handled.
                    url = Utilities.UriWithLangParameter(urlToLoad);


                    IDictionary<string, string> additionalHeaders = null;
                    // REMOVE_AUTH and LEAVE_AS_IS both send no extra headers, since the header set
                    // is built fresh on each call.
                    switch (authTokenInHeadersAction)
                    {
                        case authenticationAction.ADD_AUTH:
                            additionalHeaders = new Dictionary<string, string>();
                            // The header carries the same token that ADD_AUTH puts into the URL.
                            additionalHeaders.Add("X-Torrolix-AuthenticationToken", com.torrolix.mobile.core.Utilities.LoginInfo.AuthenticationToken);
                            break;
                        case authenticationAction.REMOVE_AUTH:
                            break;
                        case authenticationAction.LEAVE_AS_IS:
                            break;
                    }

                    // The URL token is applied to the already language-extended URL, independently
                    // of the header choice.
                    switch (authTokenInUrlAction)
                    {
                        case authenticationAction.ADD_AUTH:
                            url = Utilities.UriWithAuthToken(url);
                            break;
                        case authenticationAction.REMOVE_AUTH:
                            url = Utilities.UriWithoutAuthToken(url);
                            break;
                        case authenticationAction.LEAVE_AS_IS:
                            break;
                    }

                    // Headers are passed only when a token header was built; otherwise control
                    // falls through to the plain LoadUrl below with the rewritten URL.
                    if (additionalHeaders != null)
                    {
                        webView.LoadUrl(url, additionalHeaders);
                        return;
                    }

                }

            }

            webView.LoadUrl(url);
        }

    }
}

/*
 * Web view client that shows a progress bar while pages load and reports completion through a
 * callback. The constructor shows the bar immediately, OnPageStarted shows it again for each
 * navigation, and OnPageFinished hides it before invoking the callback; both the bar and the
 * callback may be null.
 */
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using System;

namespace com.torrolix.mobile.droid
{
    public class HandleRedirectWebClient : WebViewClient
    {
        ProgressBar _pb; 
        Action _onPageFinished;

        public HandleRedirectWebClient(ProgressBar pb, Action onPageFinished)
        {
            this._pb = pb;
			if ( _pb != null )
			{
				_pb.Visibility = ViewStates.Visible;
			}
            this._onPageFinished = onPageFinished;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // Each requested URL is passed to the helper together with its authentication options;
            // returning false tells the web view the app has not taken over the navigation.
            WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref view, url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);
            return false;
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
			if ( _pb != null )
				_pb.Visibility = ViewStates.Visible;

            base.OnPageStarted(view, url, favicon);
        }

        public override void OnPageFinished(WebView view, string url)
        {
			if (_pb != null)
                _pb.Visibility = ViewStates.Invisible;

			if( _onPageFinished != null)
                _onPageFinished();

            base.OnPageFinished(view, url);
        }
    }
}

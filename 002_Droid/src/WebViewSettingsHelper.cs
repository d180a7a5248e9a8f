/*
 * Applies standard WebView settings: pinch zoom without on-screen zoom buttons, pages fitted to
 * the screen width via a wide viewport, and JavaScript and DOM storage enabled. On API level 26
 * and later, where the setting first exists, Safe Browsing is turned off.
 */
using Android.Webkit;
using Android.OS;

namespace com.torrolix.mobile.droid
{
    public static class WebViewSettingsHelper
    {
        public static void SetDefaultValuesForWebView(WebView webView)
        {
            webView.Settings.BuiltInZoomControls = true;
            webView.Settings.DisplayZoomControls = false;
            webView.Settings.SetSupportZoom(true);
            webView.Settings.LoadWithOverviewMode = true;
            webView.Settings.UseWideViewPort = true;
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true;

            if((int) Android.OS.Build.VERSION.SdkInt >= 26)
            {
                webView.Settings.SafeBrowsingEnabled = false;
            }
        }

    }
}

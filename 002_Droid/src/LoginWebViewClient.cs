/*
 * Drives the login WebView page by page. When a page finishes loading, an authenticationToken URL
 * is hidden and its body text is handed to the page-side interface's processContent. Every loaded
 * page has window.close redirected to that interface, and the back arrow is shown only off the
 * login pages and when there is history. Before navigation, mailto links, bankid links and
 * terms-of-service PDFs under the API base URL open in other activities. All other links go
 * through the default handling.
 */
using System;

using Android.App;
using Android.Content;
using Android.Net;
using Android.Webkit;
using Newtonsoft.Json;
using com.torrolix.mobile.core;
using System.Collections.Generic;

namespace com.torrolix.mobile.droid
{
    public class LoginWebViewClient : WebViewClient
    {
        protected LoginActivity _activity;
        protected bool _flag;
        protected WebView _view;


        public LoginWebViewClient(LoginActivity activity) : base()
        {
            _activity = activity;                   
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            Utilities.WriteLine("OnPageFinished: {0}", url);

            // The page at the token URL holds the login result as plain text, so the view is
            // hidden and the text is read instead of shown.
            if (url.Contains("authenticationToken="))
            {
                view.Visibility = Android.Views.ViewStates.Invisible;
                view.LoadUrl("javascript:window.INTERFACE.processContent(document.body.innerText);");
            }
        
            // Each page load resets page globals, so window.close must be replaced again after
            // every finished page.
            view.LoadUrl("javascript:window.close = function() {{ window.INTERFACE.close(); }}");

            // The arrow is shown only when the page matches neither the new nor the old login URL
            // and the WebView has history to go back to.
            if (   !url.Contains(AppTargetSelector.Instance.CurrentTarget.NewLoginURL)
                && !url.Contains(AppTargetSelector.Instance.CurrentTarget.OldLoginURL)
                && view.CanGoBack())
            {
                _activity.SetBackArrowVisibility(Android.Views.ViewStates.Visible);
            }
            else
            {
                _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
            }
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            if (url.StartsWith("mailto:"))
            {
                _activity.StartActivity(new Intent(Intent.ActionSendto, Android.Net.Uri.Parse(url)));
                return true;
            }
            else if (url.StartsWith("bankid://") || url.StartsWith("https://app.bankid.com/"))
            {
                // Set before the other app starts, so that a window.close fired during the switch
                // is ignored by JavaScriptInterface.close. The delayed post below clears it after
                // 2000 ms.
                _activity.PreventCloseFromRunning = true;
                string bankIdUrl;

                // For example, a link with autostarttoken=abc in its query gives an app.bankid.com
                // URL with autostarttoken=abc and redirect=null. Without the token, only
                // redirect=null is passed.
                Dictionary<string, string> queryParams = Utilities.ParseQueryString(url);
                if (queryParams != null && queryParams.ContainsKey("autostarttoken"))
                {
                    string autostarttoken = queryParams["autostarttoken"];
                    bankIdUrl = "https://app.bankid.com/?autostarttoken=" + autostarttoken + "&redirect=null ";
                }
                else
                {
                    bankIdUrl = "https://app.bankid.com/?redirect=null ";
                }

                var intent = new Intent();
                intent.SetAction(Intent.ActionView);
                // NewTask starts the handling app in its own task rather than on top of this
                // activity.
                intent.SetFlags(ActivityFlags.NewTask);
                intent.SetData(Android.Net.Uri.Parse(bankIdUrl));
                _activity.StartActivityForResult(intent, 1);

                view.PostDelayed(() => { _activity.PreventCloseFromRunning = false; }, 2000);
                return true;
            }
            else if (url.StartsWith(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL)
                    && url.Contains("/termsofservices/")
                    && url.Contains(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // The PDF URL is appended to the embedded viewer URL, so the file opens in a page
                // rather than as a download. The .pdf match ignores case, so a file ending in .PDF
                // is also caught.
                var googleUrl = ("https://drive.google.com/viewerng/viewer?embedded=true&url=" + url);
                // The activity is started after a 100 ms delay. Returning true at once cancels the
                // WebView's own navigation to the PDF.
                view.PostDelayed(() =>
                {
                    var intent = new Intent(_activity, typeof(WebViewActivity));

                    intent.PutExtra("expense_preview_url", googleUrl);
                    intent.PutExtra("param_webview_use_cache", false);
                    intent.PutExtra("load_url_once_in_resume", true);
                    intent.PutExtra("param_webview_use_history", false);
                    intent.PutExtra("reload_url_on_blank_page_title", true);

                    _activity.StartActivityForResult(intent, 1);
                }, 100);
                return true;
            }

            // Unmatched links keep the default behaviour. The arrow is hidden until OnPageFinished
            // decides again for the new page.
            bool result = base.ShouldOverrideUrlLoading(view, url);
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);

            return result;
        }   
    }
}

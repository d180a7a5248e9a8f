using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;
using Android.Net;
using Android.Util;
using Java.Net;

namespace com.torrolix.mobile.droid
{
    public class ActivityWebViewClient : WebViewClient
    {
        /// <summary>
        /// The hosting activity; it supplies the cache setting, the progress dialog, the permission
        /// state and the shared flags that this client reads and sets.
        /// </summary>
        protected WebViewActivity _activity;
        /// <summary>
        /// Created only when the activity uses the cache, and read only under that same UseCache
        /// check in ShouldInterceptRequest.
        /// </summary>
        protected UrlCache _cache;
        protected const string BANK_ID_APP_PACKAGE_NAME = "com.bankid.bus";
        private const string EXPENSES_RELOAD = "consumer/organization";

        public bool _reloadUrlOnBlankTitle;
        /// <summary>
        /// Retries left for a page that finishes with a blank title; counts down from
        /// _reloadOnBlankMaxRetries and is refilled once it reaches zero.
        /// </summary>
        private int _reloadOnBlankRetryCount;
        private int _reloadOnBlankMaxRetries = 5;

        public ActivityWebViewClient(WebViewActivity activity)
        {
            // Starts full, so a newly created client allows five blank-title reloads before it
            // gives up.
            _reloadOnBlankRetryCount = _reloadOnBlankMaxRetries;
            _activity = activity;
            if (_activity.UseCache)
            {
                _cache = new UrlCache(_activity);
            }
        }

        /// <summary>
        /// When true, OnPageFinished reloads a page whose title is empty, with a growing delay
        /// between tries.
        /// </summary>
        public bool ReloadUrlOnBlankPageTitle { get; set; }

        /// <summary>
        /// Checks the URL against each special case in order, and the first match wins; returning
        /// true tells the WebView not to load the URL itself.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            Utilities.WriteLine("ShouldOverrideUrlLoading got: {0}", url);

            // Mail links go to a SEND_TO intent so the device's mail app handles them.
            if (url.StartsWith("mailto:"))
            {
                _activity.StartActivity(new Intent(Intent.ActionSendto, Android.Net.Uri.Parse(url)));
                return true;
            }
            
            // Both the custom scheme and the web form of the identity-app link are turned into one
            // app URL and launched outside the WebView.
            if (url.StartsWith("bankid://") || url.StartsWith("https://app.bankid.com/"))
            {
                // Set so that a window.close() from the page right after the launch is ignored by
                // WebViewScriptInterface.close; it is cleared again after 2 seconds.
                _activity.PreventCloseFromRunning = true; 

                string bankIdUrl;
                var queryStringDictionary = Utilities.ParseQueryString(url);
                // Keeps only the autostarttoken from the original query; for example a link with
                // autostarttoken=abc opens the app URL with autostarttoken=abc and redirect=null,
                // and any other parameters are dropped.
                if (queryStringDictionary != null && queryStringDictionary.ContainsKey("autostarttoken"))
                {
                    string autostarttoken = queryStringDictionary["autostarttoken"];
                    bankIdUrl = "https://app.bankid.com/?autostarttoken=" + autostarttoken + "&redirect=null ";
                }
                else
                {
                    bankIdUrl = "https://app.bankid.com/?redirect=null ";
                }

                var bankIdIntent = new Intent();
                bankIdIntent.SetAction(Intent.ActionView);
                // NewTask lets the external app start in its own task, outside this activity's
                // stack.
                bankIdIntent.SetFlags(ActivityFlags.NewTask);
                bankIdIntent.SetData(Android.Net.Uri.Parse(bankIdUrl));
                _activity.StartActivityForResult(bankIdIntent, 1);

                view.PostDelayed(() => {
                    _activity.PreventCloseFromRunning = false;
                }, 2000L);

                return true;
            }

            // The API callback URL is reopened in a fresh WebViewActivity with caching off and
            // history on, and this activity then finishes.
            if (url.StartsWith(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "applications/callback"))
            {
                var webviewIntent = new Intent(_activity, typeof(WebViewActivity));
                webviewIntent.PutExtra("expense_preview_url", url);
                webviewIntent.PutExtra("param_webview_use_cache", false);
                webviewIntent.PutExtra("param_webview_use_history", true);
                _activity.StartActivity(webviewIntent);
                // The progress dialog is dismissed on the UI thread, and only while its native
                // handle is still valid, before Finish tears the activity down.
                Helpers.SafeRunOnUiThread(_activity, () =>	{
                    if (_activity.ProgressDlg != null && _activity.ProgressDlg.Handle != System.IntPtr.Zero)
                    {
                        _activity.ProgressDlg.Dismiss();
                    }
                });
                _activity.Finish();
                return true;
            }

            // A terms-of-service PDF is wrapped in the Google Drive embedded viewer URL, because
            // the WebView does not display PDFs itself; the target URL is appended as is, without
            // encoding.
            if (url.Contains("/termsofservices/") && url.Contains(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var googleUrl = "https://drive.google.com/viewerng/viewer?embedded=true&url=" + url;

                // The new activity starts after a one-second delay, and true is returned at once
                // so the current page stays put.
                view.PostDelayed(() => {
                    var webviewIntent = new Intent(_activity, typeof(WebViewActivity));
                    webviewIntent.PutExtra("expense_preview_url", googleUrl);
                    webviewIntent.PutExtra("param_webview_use_cache", false);
                    webviewIntent.PutExtra("load_url_once_in_resume", true);
                    webviewIntent.PutExtra("param_webview_use_history", false);
                    webviewIntent.PutExtra("reload_url_on_blank_page_title", true);
                    _activity.StartActivity(webviewIntent);
                }, 1000L);

                return true;
            }

            // Subscription pages under the site base URL open in a new WebViewActivity that keeps
            // this activity's title and has caching and history off.
            if (url.StartsWith(AppTargetSelector.Instance.CurrentTarget.BaseURL) && url.Contains("/ui-light/#/consumer/subsc", StringComparison.OrdinalIgnoreCase))
            {
                var webviewIntent = new Intent(_activity, typeof(WebViewActivity));
                webviewIntent.PutExtra("expense_preview_url", url);
                webviewIntent.PutExtra("param_webview_use_cache", false);
                webviewIntent.PutExtra("param_webview_title", _activity.Title);
                webviewIntent.PutExtra("load_url_once_in_resume", true);
                webviewIntent.PutExtra("param_webview_use_history", false);
                webviewIntent.PutExtra("reload_url_on_blank_page_title", true);
                _activity.StartActivity(webviewIntent);
                return true;
            }

            // No special case matched, so the WebView loads the URL normally.
            return false;
        }

        /// <summary>
        /// The WebView calls this off the UI thread for every resource; returning null lets the
        /// WebView fetch the resource itself.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            if (_activity.UseCache)
            {
                // While a page AJAX call is running, as reported through ajaxStart and
                // ajaxComplete, the cache is bypassed completely.
                if(_activity.AjaxInProgress) {
                    return null;
                }
                var response = _cache.Load(url);

                // Because Lollipop does not set CORS header properly for webfonts, we set the header
                if (((int)Android.OS.Build.VERSION.SdkInt) >= 21)
                {
                    // The new dictionary replaces all of the cached response's headers, so on API
                    // 21 and above a cached response carries only this one header.
                    var headers = new Dictionary<string, string>();
                    headers.Add("Access-Control-Allow-Origin", "*");
                    if (response != null)
                    {
                        response.ResponseHeaders = headers;
                    }
                }

                // Nothing cached for this URL, so it falls back to the default WebViewClient
                // handling.
                if (response == null)
                {
                    return base.ShouldInterceptRequest(view, url);
                }

                // A vCard that HandleVCardImport has taken over is not passed to the page;
                // returning null leaves the WebView to fetch the URL itself.
                if (response.MimeType == "text/x-vcard" && HandleVCardImport(url))
                {
                    return null;
                }

                return response;
            }
            return null;
        }

        /// <summary>
        /// Runs the blank-title retry first, then token capture, script injection and dialog
        /// dismissal; a retry returns early and skips the rest for that load.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            if (ReloadUrlOnBlankPageTitle && view.Title == "")
            {
                // Each retry waits 100 ms times the number of retries used so far: with five
                // retries allowed, the first waits 100 ms and the fifth waits 500 ms.
                if (_reloadOnBlankRetryCount > 0)
                {
                    _reloadOnBlankRetryCount--;
                    Utilities.WriteLine("ReloadUrlOnBlankPageTitle is set. Retry: {0} (of {1})", _reloadOnBlankMaxRetries - _reloadOnBlankRetryCount, _reloadOnBlankMaxRetries);
                    // The reload goes through LoadUrlWithAuthentication, so authentication is
                    // added to the URL again.
                    view.PostDelayed(() => { WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref view, url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true); }, 100 * (_reloadOnBlankMaxRetries - _reloadOnBlankRetryCount));
                    return;
                }
                if (view.Title == string.Empty)
                {
                    Utilities.WriteLine("ReloadUrlOnBlankPageTitle is set. Page failed to load after max retries reached Retrycount: {0} (of {1})", _reloadOnBlankMaxRetries - _reloadOnBlankRetryCount, _reloadOnBlankMaxRetries);
                }
                else
                {
                    Utilities.WriteLine("ReloadUrlOnBlankPageTitle is set. Page Successfully loaded. Retrycount: {0} (of {1})", _reloadOnBlankMaxRetries - _reloadOnBlankRetryCount, _reloadOnBlankMaxRetries);
                }
                // Refills the counter once the retries are used up, so the next blank page gets
                // another full round of five.
                _reloadOnBlankRetryCount = _reloadOnBlankMaxRetries;
            }

            Utilities.WriteLine("OnPageFinished got: {0}", url);

            // The try keeps a malformed URL or a failed sync from stopping the script injection
            // and the dialog dismissal below.
            try //this code shouldnt break main flow
            {
                var query = url.Split(new [] { '?' });
                if (query.Length > 1)
                {
                    var queryString = query[1];
                    Dictionary<string, string> queryStringDictionary = Utilities.ParseQueryString(queryString.IndexOf("?") < 0 ? string.Format("?{0}", queryString) : queryString);
                    // Example: a URL ending in ?newAuthenticationToken=ab%2Bc stores the token
                    // "ab+c", saves the login info and resets the shared cookie container so that
                    // cookies from the old session are dropped.
                    if (queryStringDictionary != null && queryStringDictionary.ContainsKey("newAuthenticationToken"))
                    {
                        Utilities.LoginInfo.AuthenticationToken = System.Uri.UnescapeDataString(queryStringDictionary["newAuthenticationToken"]);
                        Utilities.SaveLoginInfo();
                        Utilities.CookieContainer = new System.Net.CookieContainer();
                        Utilities.WriteLine("Got new auth token");
                    }
                }

                // Checks the WebView's current URL, not the url argument; reaching the
                // organization page triggers a core sync and then leaves the activity.
                if (view.Url.Contains(EXPENSES_RELOAD))
                {
                    CoreFacade.Instance.Sync(8192, true);
                   _activity.OnBackPressed();
                }
            }
            catch
            {
            }
    

            // These statements run again after every page load, because a new page loses the
            // window functions; each one forwards a page call to the method of the same name on
            // the INTERFACE object.
            view.LoadUrl("javascript:window.addToPassbook = function(url) {{ window.INTERFACE.addToPassbook( url ); }}");
            view.LoadUrl("javascript:window.scanIdentifier = function() {{ window.INTERFACE.scanIdentifier(); }}");
            view.LoadUrl("javascript:window.todoHandled = function() {{ window.INTERFACE.todoHandled(); }}");
            view.LoadUrl("javascript:window.goBack = function() {{ window.INTERFACE.goBack(); }}");
            view.LoadUrl("javascript:window.closeDialog = function() {{ window.INTERFACE.closeDialog(); }}");
            // These two hooks need jQuery on the page; they keep the activity's AjaxInProgress
            // flag in step with the page's AJAX calls.
            view.LoadUrl("javascript:$(document).ajaxStart( function (event, request, settings) {{ window.INTERFACE.ajaxStart( event, request, settings ); }} );");
            view.LoadUrl("javascript:$(document).ajaxComplete( function (event, request, settings) {{ window.INTERFACE.ajaxComplete( event, request, settings ); }} );");
            view.LoadUrl("javascript:window.foodBenefitAction = function() {{ window.INTERFACE.goBack(); }}");
            // Overriding window.close sends the page's close requests to
            // WebViewScriptInterface.close, which reloads the first history entry instead of
            // closing anything.
            view.LoadUrl("javascript:window.close = function() {{ window.INTERFACE.close(); }}");

            Helpers.SafeRunOnUiThread(_activity, () =>	{
                if (_activity.ProgressDlg != null && _activity.ProgressDlg.Handle != System.IntPtr.Zero)
                {
                    _activity.ProgressDlg.Dismiss();
                }
            });
            
            base.OnPageFinished(view, url);
        }

        /// <summary>
        /// Dismisses the progress dialog on the UI thread and logs the error before the default
        /// handling runs.
        /// </summary>
        public override void OnReceivedError (WebView view, ClientError errorCode, string description, string failingUrl)
        {
            Helpers.SafeRunOnUiThread(_activity, ()=>	{
                _activity.ProgressDlg.Dismiss();
            });
            Utilities.WriteLine("OnReceivedError: " + errorCode + " , " + description + " , " + failingUrl);
            base.OnReceivedError (view, errorCode, description, failingUrl);
        }

        /// <summary>
        /// Opens a cached vCard in a contacts-import app once permissions allow it. It returns true
        /// when the vCard has been handled or put aside until permissions are settled, and false
        /// only after an exception.
        /// </summary>
        public bool HandleVCardImport(string url)
        {
            var result = false;

            try
            {
                // Refreshes the stored flag saying the user refused the permissions; if the system
                // would show a rationale for any of them again, the flag is cleared and saved so
                // the user can be asked once more.
                _activity.AskedForPermissionsDenied = ApplicationPreferencesFactory.Preferences(_activity).GetBoolean("PrefKeyAskedForPermissionDeniedWVA");
                if (_activity.AskedForPermissionsDenied)
                {
                    for (var i = 0; i < _activity.MyPermissions.Length; i++)
                    {
                        if (_activity.ShouldShowRequestPermissionRationale(_activity.MyPermissions[i]))
                        {
                            _activity.AskedForPermissionsDenied = false;
                            ApplicationPreferencesFactory.Preferences(_activity).PutBoolean("PrefKeyAskedForPermissionDeniedWVA", _activity.AskedForPermissionsDenied).Apply(); 
                        }
                    }
                }

                // Requests the missing permissions only when the user has not already refused;
                // request code 1 goes back to the activity's permission result.
                if (!_activity.HasAllRequiredPermissions && !_activity.AskedForPermissionsDenied)
                {
                    _activity.RequestingPermissions = true;
                    _activity.RequestPermissions(_activity.MyPermissions, 1);
                }

                // While a request is pending, the URL and a pending flag are stored on the
                // activity and nothing is downloaded yet.
                if (_activity.RequestingPermissions)
                {
                    _activity.HandleVCardImport = true;
                    _activity.HandleVCardUrl = url;
                    return true;
                }

                try
                {
                    _activity.HandleVCardImport = false;
                    // Downloads the vCard into a local .vcf file with a unique GUID name; Wait
                    // blocks the calling thread, which is ShouldInterceptRequest's background
                    // thread.
                    var localVCardUriTask = Utilities.GetImageAsync<Android.Net.Uri>(url, false, new LocalContentUriConverter(Guid.NewGuid().ToString() + ".vcf"));
                    localVCardUriTask.Wait();
                    var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension("vcf");

                    var intent = new Intent(Intent.ActionView);
                    intent.SetDataAndType(localVCardUriTask.Result, mimeType);
                    var appFound = false;

                    try
                    {
                        if (_activity.PackageManager != null)
                        {
                            // Picks the first activity that can view the file and whose class name
                            // contains ImportVCardActivity or socialphonebook, and pins the intent
                            // to that app's package.
                            var resolveInfoList = _activity.PackageManager.QueryIntentActivities(intent, 0);
                            if (resolveInfoList != null)
                            {
                                var packages = "";
                                foreach (var resolveInfo in resolveInfoList)
                                {
                                    var activityInfo = resolveInfo.ActivityInfo;
                                    if (activityInfo != null)
                                    {
                                        var packageName = activityInfo.PackageName;
                                        packages = packages + " - " + packageName;
                                        var className = activityInfo.Name;
                                        if (className != null && (className.Contains("ImportVCardActivity") || className.Contains("socialphonebook")))
                                        {
                                            intent.SetPackage(packageName);
                                            appFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    } catch (Exception e)
                    {
                        System.Exception ignored = e;
                        Helpers.SafeRunOnUiThread(_activity, () =>	{
                            new Helpers.Alert(ignored.StackTrace, ignored.Message, _activity);
                        });
                    }

                    // With no matching importer the user gets a toast; either way the vCard counts
                    // as handled and true is returned.
                    if (appFound)
                    {
                        _activity.StartActivity(intent);
                    }
                    else
                    {
                        Helpers.SafeRunOnUiThread(_activity, ()=>	{
                            Toast.MakeText(_activity, StringResourceAccessor.GetString("NO_VCARD_APP_INSTALLED"), ToastLength.Long).Show();
                        });
                    }
                    return true;
                }
                catch (Exception e) {
                    // Download or intent failures are shown in an alert with the stack trace, and
                    // the method then returns false.
                    System.Exception ignored = e;
                    Helpers.SafeRunOnUiThread(_activity, () =>	{
                        new Helpers.Alert(ignored.StackTrace, ignored.Message, _activity);
                    });
                }
            } catch (Exception e) {
                System.Exception ignored = e;
                Helpers.SafeRunOnUiThread(_activity, () =>	{
                    new Helpers.Alert(ignored.StackTrace, ignored.Message, _activity);
                });
            }

            

            return result;
        }
    }
}

/*
 * Shows an open-banking web page in a WebView and connects its scripts to native screens. OnCreate
 * builds the WebView, registers an OpenBankingWebViewScriptInterface under the name INTERFACE and
 * loads the intent's URL with authentication. After every finished page,
 * OpenBankingActivityWebViewClient defines window functions that forward to that interface. It
 * also intercepts bank-id links, which start an external app with request code 1, and
 * terms-of-service PDFs, which open in a separate WebViewActivity. PreventCloseFromRunning is
 * shared by all three classes: the client sets it when it launches the bank-id app and clears it
 * 2000 ms later, and close() honours it once.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Java.Interop;
using Java.Lang;
using Exception = System.Exception;

namespace com.torrolix.mobile.droid
{
    [Android.App.Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait)]
    public class OpenBankingWebViewActivity : AppCompatActivity
    {
        protected OpenBankingActivityWebViewClient _webViewClient;
        protected WebView _view;
        protected LinearLayout _webViewContainer;
        protected string _url;

        // Protected _scriptInterface must stay alive for it's life length is controlled by garbage collector and it is used async by javascript interface between java bridge.
        protected OpenBankingWebViewScriptInterface _scriptInterface;
        /// <summary>
        /// While true, the next close() from the page is ignored and the flag is reset.
        /// </summary>
        public bool PreventCloseFromRunning { get; set; }

        public View View => _view;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            PreventCloseFromRunning = false;
            SetContentView(Resource.Layout.activity_webview);
            _webViewContainer = FindViewById<LinearLayout>(Resource.Id.lytContainer);

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var title = this.Intent.GetStringExtra("param_webview_title");

            if (!string.IsNullOrEmpty(title))
            {
                SupportActionBar.TitleFormatted = (ICharSequence)Helpers.ToSpannableString(title, Assets, null);
            }

            _view = new WebView(this);
            _view.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

            WebViewSettingsHelper.SetDefaultValuesForWebView(_view);
            _webViewContainer.AddView(_view);

            _url = Intent.GetStringExtra("expense_preview_url");

            Android.Webkit.CookieManager.Instance.SetAcceptCookie(true);

            _webViewClient = new OpenBankingActivityWebViewClient(this);
            // The interface is registered before the first load so scripts on that page can
            // already reach INTERFACE. The reference is kept in a field so the object stays alive
            // while the bridge may call it.
            _view.AddJavascriptInterface(_scriptInterface = new OpenBankingWebViewScriptInterface(this, _view), "INTERFACE");
            _view.SetWebViewClient(_webViewClient);

            WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, _url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Reloads the page after any child activity returns except request code 1, the code the
        /// web view client uses for the bank-id app. Returning from receipts or reports refreshes
        /// the page; returning from bank-id does not.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            if (requestCode != 1)
            {
                _view.Reload();
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }
    }

    /// <summary>
    /// Its methods are exported to page JavaScript and called through the WebView bridge, not on
    /// the UI thread. close() therefore moves its WebView work onto the UI thread through
    /// SafeRunOnUiThread.
    /// </summary>
    public class OpenBankingWebViewScriptInterface : Java.Lang.Object
    {
        protected WebView _view;
        protected OpenBankingWebViewActivity _activity;
        protected Android.App.ProgressDialog _progressDlgLoading;

        public OpenBankingWebViewScriptInterface(OpenBankingWebViewActivity activity, WebView view)
        {
            _view = view;
            _activity = activity;
            _progressDlgLoading = new Android.App.ProgressDialog(_activity, Application.TheApplication.ProgressDialogTheme);
            _progressDlgLoading.SetMessage(StringResourceAccessor.GetString("LOADING"));
            _progressDlgLoading.Indeterminate = true;
            _progressDlgLoading.SetCancelable(true);
        }

        [Android.Webkit.JavascriptInterface]
        [Export]
        public void openBankingEvent(Java.Lang.String action, string id)
        {
            // Starts a sync in the open-banking mode and logs the action and id the page sent.
            CoreFacade.Instance.Sync((int)com.torrolix.mobile.core.Constants.SyncMode.RunningAsOpenBanking, true);
            Utilities.WriteLine("Open banking event was called with {0}, {1}", action, id);
        }

        [Android.Webkit.JavascriptInterface]
        [Export]
        public async void expenseCreated(Java.Lang.String id)
        {
            // Loads the new expense record before the receipt screen opens. The app-wide Receipt
            // is cleared before ReceiptActivity starts, which also makes OnActivityResult reload
            // this page when that screen returns.
            await CoreFacade.Instance.GetExpenseRecordAsync(id.ToString());

            Utilities.WriteLine("Open banking event was called with {0}", id);

            Intent intent = new Intent(_activity, typeof(ReceiptActivity));
            intent.PutExtra("param_expense_record_id", id.ToString());
            intent.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
            intent.PutExtra("param_stay_readonly", false);

            Application.TheApplication.Receipt = null;
            _activity.StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_RECEIPT);
            Utilities.WriteLine("Callback is done");
        }

        [Android.Webkit.JavascriptInterface]
        [Export]
        public async void openExpense(Java.Lang.String id)
        {
            Utilities.WriteLine("Open banking event was called with {0}", id);

            // Looks locally first and falls back to an async fetch followed by a second local
            // lookup. If the record is still null, nothing is opened and the call only logs.
            var expenseRecord = CoreFacade.Instance.GetExpenseRecord(id.ToString());
            if (expenseRecord == null)
            {
                await CoreFacade.Instance.GetExpenseRecordAsync(id.ToString());
                expenseRecord = CoreFacade.Instance.GetExpenseRecord(id.ToString());
            }

            ExpenseReport expenseReport = null;
            if (expenseRecord != null)
            {
                if (expenseRecord.ExpenseReportId != null)
                {
                    expenseReport = CoreFacade.Instance.GetExpenseReport(expenseRecord.ExpenseReportId);
                }

                // A record whose report exists and is no longer editable opens that report as an
                // authenticated web page at BaseAPIURL + "expensereports/" + report id. A record
                // with no report, or with an editable report, opens the receipt screen instead.
                if (expenseReport != null && !expenseReport.IsEditable())
                {
                    Intent intent = new Intent(_activity, typeof(WebViewActivity));
                    intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(string.Format("{0}{1}/{2}", AppTargetSelector.Instance.CurrentTarget.BaseAPIURL, "expensereports", expenseReport.Id)));
                    intent.PutExtra("param_webview_use_cache", false);
					intent.PutExtra("param_show_take_back_report", false);
                    _activity.StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_EXPENSE_REPORT);
                }
                else
                {
                    Intent intent = new Intent(_activity, typeof(ReceiptActivity));
                    intent.PutExtra("param_expense_record_id", id.ToString());
                    intent.PutExtra("param_organization_id", CoreFacade.Instance.CurrentlySelectedOrganization.Id);
                    intent.PutExtra("param_stay_readonly", false);

                    Application.TheApplication.Receipt = null;
                    _activity.StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_RECEIPT);
                }
            }
            Utilities.WriteLine("Callback is done");
        }

        [Android.Webkit.JavascriptInterface]
        [Export]
        public void close()
        {
            Utilities.WriteLine("Close was calledk");

            // The decision is made 100 ms after the call. If a bank-id launch has set the flag,
            // this close is skipped once and the flag cleared. Otherwise the WebView is sent back
            // to its first history entry.
            _view.PostDelayed(() =>
            {
                if (_activity.PreventCloseFromRunning)
                {
                    Utilities.WriteLine("Close was called but ignored due to that bankid activity was just launched.");
                    _activity.PreventCloseFromRunning = false;
                    return;
                }

                Helpers.SafeRunOnUiThread(_activity, () =>
                {
                    // Index 0 of the back-forward list is the earliest page in this WebView's
                    // history. Its URL is read before ClearHistory, reloaded with authentication,
                    // and becomes the only history entry.
                    var url = _view.CopyBackForwardList().GetItemAtIndex(0).Url;
                    _view.ClearHistory();
                    WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);
                });
            }, 100);
        }
    }

    public class OpenBankingActivityWebViewClient : WebViewClient
    {
        protected OpenBankingWebViewActivity _activity;
        protected UrlCache _cache;
        protected const string BANK_ID_APP_PACKAGE_NAME = "com.bankid.bus";
        private const string EXPENSES_RELOAD = "consumer/organization";

        public OpenBankingActivityWebViewClient(OpenBankingWebViewActivity activity)
        {
            _activity = activity;
        }

        /// <summary>
        /// Returning true stops the WebView from loading the URL itself, because the activity
        /// handles it. Returning false lets the WebView load it normally.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            Utilities.WriteLine("ShouldOverrideUrlLoading got: {0}", url);

            // open bank id app if app exits on device.
            if (url.StartsWith("bankid://") || url.StartsWith("https://app.bankid.com/"))
            {
                _activity.PreventCloseFromRunning = true;

                string bankIdUrl;

                var qs = Utilities.ParseQueryString(url);

                if (qs != null && qs.ContainsKey("autostarttoken"))
                {
                    string autoStartToken = qs["autostarttoken"];
                    bankIdUrl = "https://app.bankid.com/?autostarttoken=" + autoStartToken + "&redirect=null ";
                }
                else
                {
                    bankIdUrl = "https://app.bankid.com/?redirect=null ";
                }

                // Create the URI the app has been asked to handle.
                Intent intent = new Intent();

                // The app we are launching will be the target of the "view" action.
                intent.SetAction(Intent.ActionView);
                intent.SetFlags(ActivityFlags.NewTask);
                intent.SetData(Android.Net.Uri.Parse(bankIdUrl));

                // Forward the starting activity's request code so it's called when the new activity ends
                _activity.StartActivityForResult(intent, 1);

                view.PostDelayed(() =>
                {
                    _activity.PreventCloseFromRunning = false;
                }, 2000);

                return true;
            }
            else if (url.StartsWith(AppTargetSelector.Instance.CurrentTarget.BaseURL) && url.Contains("/termsofservices/") && url.Contains(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                //call toc activity
                string newUrl = "https://drive.google.com/viewerng/viewer?embedded=true&url=" + url;

                var intent = new Intent(_activity, typeof(WebViewActivity));
                intent.PutExtra("expense_preview_url", newUrl);
                intent.PutExtra("param_webview_use_cache", false);
                intent.PutExtra("load_url_once_in_resume", true);
                intent.PutExtra("param_webview_use_history", false);
                intent.PutExtra("reload_url_on_blank_page_title", true);
                
                _activity.StartActivity(intent);

                return true;
            }

            return false;
        }


        public override void OnPageFinished(WebView view, string url)
        {
            Utilities.WriteLine("OnPageFinished got: {0}", url);
            // These calls run after every finished page because each navigation creates a fresh
            // window object. Each one defines a page-level function that forwards to the INTERFACE
            // bridge. Replacing window.close sends the page's own close calls to the bridge
            // instead.
            view.LoadUrl("javascript:window.openBankingEvent = function(action, id) {{ window.INTERFACE.openBankingEvent(action,id); }}");
            view.LoadUrl("javascript:window.expenseCreated = function(id) {{ window.INTERFACE.expenseCreated(id); }}");
            view.LoadUrl("javascript:window.openExpense = function(id) {{ window.INTERFACE.openExpense(id); }}");
            view.LoadUrl("javascript:window.close = function() {{ window.INTERFACE.close(); }}");
            base.OnPageFinished(view, url);
        }
    }
}

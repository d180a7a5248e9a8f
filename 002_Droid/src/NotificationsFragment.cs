using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Java.Interop;

namespace com.torrolix.mobile.droid
{
    public class NotificationsFragment : BaseFragment
    {
        protected Android.Views.View _baseView;
        protected WebView _webView;
        protected MyWebViewClient _webClient;
        /// <summary>
        /// Toggled only by the page through NotificationsJSInterface.ajaxStart and ajaxComplete.
        /// </summary>
        protected bool _ajaxInProgress = false;
        protected NotificationsJSInterface _scriptInterface;
        /// <summary>
        /// Becomes true only in OnActivityResult, when the returned intent carries from_webview.
        /// While it is false, OnKeyDown sends Back to the WebView's history.
        /// </summary>
        protected bool _isResumed = false;
        protected SynchronizedHelper _syncHelper;

        public bool AjaxInProgress
        {
            get
            {
                return _ajaxInProgress;
            }
            set
            {
                _ajaxInProgress = value;
            }
        }

        public WebView FragmentWebView
        {
            get
            {
                return _webView;
            }
        }

        public bool IsResumed
        {
            get
            {
                return _isResumed;
            }
        }

        /// <summary>
        /// Passes every CoreFacade Synchronized event to the helper, whose PersonUpdateHandler is
        /// set in OnCreate.
        /// </summary>
        private void HandleSynchronized(object sender, EventArgs e)
        {
            _syncHelper.Delegate(sender, e);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The helper and its handler are set up before subscribing, so HandleSynchronized
            // never sees a null _syncHelper.
            this._syncHelper = new SynchronizedHelper();

            _syncHelper.PersonUpdateHandler = HandlePersonUpdated;

            CoreFacade.Instance.Synchronized += HandleSynchronized;
        }

        public override void OnDestroy()
        {
            // CoreFacade.Instance outlives the fragment, so the handler is removed here. Otherwise
            // the singleton would keep this fragment reachable and keep calling into it.
            CoreFacade.Instance.Synchronized -= HandleSynchronized;

            base.OnDestroy();
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Bundle savedInstanceState)
        {
            CookieManager.Instance.SetAcceptCookie(true);

            _baseView = inflater.Inflate(Resource.Layout.fragment_notifications, container, false);

            // A repeated OnCreateView replaces the field, so the previous WebView is destroyed
            // first.
            if (_webView != null)
                _webView.Destroy();

            _webClient = new MyWebViewClient(this);
            _webView = _baseView.FindViewById<WebView>(Resource.Id.fragment_notifications_webview);
            _webView.SetWebViewClient(_webClient);

            WebViewSettingsHelper.SetDefaultValuesForWebView(_webView);

            // The name must match the one that the scripts injected in
            // MyWebViewClient.OnPageFinished call.
            _webView.AddJavascriptInterface((Java.Lang.Object)(_scriptInterface = new NotificationsJSInterface(_webView, this)), "NOTIFICATION_INTERFACE");
            
            // Setting MixedContentMode can throw on older platform versions. The exception is
            // ignored so the view is still returned.
            try
            {
                _webView.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode;
            }
            catch
            {
            }

            return _baseView;
        }

        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            // Title and background are reset only when the fragment becomes visible, and the
            // background only when hosted by MainActivity.
            if (!hidden)
            {
                SetFragmentTitleText(StringResourceAccessor.GetString("NOTIFICATIONS_PAGE_TITLE"));
                if (Activity is MainActivity main) {
                    main.SetMainActivityBackgroundColor(Color.White);
                }
            }
        }    

        void HandlePersonUpdated(object sender, EventArgs e)
        {
            // The WebView must be touched on the UI thread. The null check covers a sync arriving
            // before OnCreateView has run.
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                if (_webView != null)
                {
                    WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _webView, Constants.TODOS_URL,
                        WebViewLoadUrlHelper.authenticationAction.ADD_AUTH,
                        WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);
                }
            });
        }

        /// <summary>
        /// Not an override, so the host has to call it. Back is consumed by the WebView history
        /// only while _isResumed is false; otherwise it goes to the activity.
        /// </summary>
        public bool OnKeyDown(Keycode keyCode, KeyEvent e) {
            if (keyCode == Keycode.Back) {
                if (!_isResumed) {
                    _webView.GoBack();
                    return true;
                }
            }
            return base.CompatActivity.OnKeyDown(keyCode, e);
        }



        public void RefreshCounters()
        {
            ((MainActivity)CompatActivity).SetCountersOnNotificationBadges();
        }

        /// <summary>
        /// Each resume refreshes the badges and reloads the root page, so returning from
        /// WebViewActivity shows current data.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            ((MainActivity)CompatActivity).SetCountersOnNotificationBadges();

            this.LoadRootUrl();
        }

        public void LoadRootUrl()
        {
            WebViewLoadUrlHelper.LoadUrlWithAuthentication(
                ref _webView,
                Constants.TODOS_URL,
                WebViewLoadUrlHelper.authenticationAction.ADD_AUTH,
                WebViewLoadUrlHelper.authenticationAction.ADD_AUTH,
                true);
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            // Starts sync kind 1 unless a sync for that kind is already running.
            if (!CoreFacade.Instance.IsSynchronizing(new int[] { 1 }))
                CoreFacade.Instance.Sync(1, true);

            base.OnSaveInstanceState(outState);
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // 42 is the request code that MyWebViewClient.ShouldOverrideUrlLoading uses for
            // WebViewActivity.
            if (requestCode == 42)
            {
                if (!CoreFacade.Instance.IsSynchronizing(new int[] { 1 }))
                    CoreFacade.Instance.Sync(1, true);
            }

            if (data != null)
            {
                bool fromWebView = data.GetBooleanExtra("from_webview", false);
                if (fromWebView)
                {
                    _isResumed = true;
                }
            }

            base.OnActivityResult(requestCode, resultCode, data);
        }
    }

    /// <summary>
    /// Keeps the fragment's WebView on the root page and prepares each loaded page for the native
    /// bridges.
    /// </summary>
    public class MyWebViewClient : WebViewClient
    {
        NotificationsFragment _fragment;
        UrlCache _cache;

        public MyWebViewClient(NotificationsFragment fragment)
        {
            _fragment = fragment;
            _cache = new UrlCache(_fragment.CompatActivity);
        }

        /// <summary>
        /// Returning true stops this WebView from navigating. Each requested URL opens in
        /// WebViewActivity instead, with caching and history turned off.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            Intent i = new Intent(_fragment.Activity, typeof(WebViewActivity));
            i.PutExtra("expense_preview_url", request.Url.ToString());
            i.PutExtra("param_webview_use_cache", false);
            i.PutExtra("param_webview_title", _fragment.Activity.Title);
            i.PutExtra("from_fragment", true);
            i.PutExtra("load_url_once_in_resume", true);
            i.PutExtra("param_webview_use_history", false);
            i.PutExtra("reload_url_on_blank_page_title", true);

            _fragment.Activity.StartActivityForResult(i, 42);

            return true;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            Utilities.WriteLine("OnPageFinished got: {0}", url);

            try
            {
                string[] arr = url.Split(new char[] { '?' });
                if (arr.Length > 1)
                {
                    string query = arr[1];
                    // The split removes every '?', so the condition always adds one back before
                    // parsing.
                    Dictionary<string, string> parms = Utilities.ParseQueryString(
                        (query.IndexOf("?") < 0 ? String.Format("?{0}", query) : query));

                    if (parms != null && parms.ContainsKey("newAuthenticationToken"))
                    {
                        Utilities.LoginInfo.AuthenticationToken = Uri.UnescapeDataString(parms["newAuthenticationToken"]);
                        Utilities.SaveLoginInfo();
                        Utilities.CookieContainer = new System.Net.CookieContainer();
                        Utilities.WriteLine("Got new auth token");
                    }
                }
            }
            catch
            {
            }
            

            // Page state is lost on every load, so these window functions are defined again after
            // each page finishes, forwarding to the native bridge objects.
            view.LoadUrl("javascript:window.goBack = function() {{ window.INTERFACE.goBack(); }}");
            view.LoadUrl("javascript:window.closeDialog = function() {{ window.NOTIFICATION_INTERFACE.closeDialog(); }}");
            view.LoadUrl("javascript:window.todoHandled = function() {{ window.NOTIFICATION_INTERFACE.todoHandled(); }}");

            base.OnPageFinished(view, url);
        }

        public override void OnLoadResource(WebView view, string url)
        {
            Console.WriteLine("OnLoadResource: " + url);
            base.OnLoadResource(view, url);
        }
    }

    /// <summary>
    /// Methods page script can call on window.NOTIFICATION_INTERFACE. WebView invokes them on a
    /// background thread, not the UI thread.
    /// </summary>
    public class NotificationsJSInterface : Java.Lang.Object
    {
        protected WebView _view;
        protected NotificationsFragment _frag;

        public NotificationsJSInterface(WebView view, NotificationsFragment fragment)
        {
            _view = view;
            _frag = fragment;
        }

        /// <summary>
        /// The three arguments are ignored; the call only sets the fragment's flag.
        /// </summary>
        [Java.Interop.ExportAttribute]
        [Android.Webkit.JavascriptInterfaceAttribute]
        public void ajaxStart(string @event, string request, string settings)
        {
            _frag.AjaxInProgress = true;
        }

        [Java.Interop.ExportAttribute]
        [Android.Webkit.JavascriptInterfaceAttribute]
        public void ajaxComplete(string @event, string request, string settings)
        {
            _frag.AjaxInProgress = false;
        }

        [Export]
        [JavascriptInterface]
        public void todoHandled()
        {
            // Unlike the fragment's lifecycle methods, it requests both sync kinds without first
            // checking IsSynchronizing.
            CoreFacade.Instance.Sync(1, true);
            CoreFacade.Instance.Sync(8192, true);
        }

        [Java.Interop.Export]
        [Android.Webkit.JavascriptInterface]
        public void closeDialog()
        {
            // RefreshCounters and LoadRootUrl touch views, so they are marshalled onto the UI
            // thread from the bridge's background thread.
            Helpers.SafeRunOnUiThread(_frag.CompatActivity, () => {
                _frag.RefreshCounters();
                _frag.LoadRootUrl();
            });
        }
    }
}

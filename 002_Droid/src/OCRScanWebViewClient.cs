/*
 * Bridges an OCR web page in a WebView to the hosting activity. OCRScanWebViewClient shows a
 * cancelable loading dialog while a page loads and hides it when loading finishes. It then injects
 * script that redirects window.alert and a new window.setLanguage to methods on a window.INTERFACE
 * object. OCRScanScriptInterface receives those calls, and a language name from the page makes the
 * activity reload with it.
 */
using System;

using Android.App;
using Android.Webkit;

using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    public class OCRScanScriptInterface : Java.Lang.Object
    {
        protected OCRViewActivity _activity; protected WebView _view;

        public OCRScanScriptInterface(OCRViewActivity activity, WebView view)
        {
            _activity = activity; _view = view;
        }

        /// <summary>
        /// Both attributes are needed so page script can call this method by this exact name.
        /// </summary>
        [Java.Interop.Export]
        [JavascriptInterface]
        public void processLanguage(Java.Lang.String content)
        {
            // The bridge delivers a Java string, so it is converted before use.
            string inputContent = content.ToString();

            Utilities.WriteLine("New language selected {0}", inputContent);

            _activity.reload(inputContent);
        }

        [Java.Interop.Export]
        [JavascriptInterface]
        public void processContent(Java.Lang.String content)
        {
        }

        protected void editOCRAmountValue(string data, string title, OCRViewActivity.PropertyType type)
        {
        }

        protected void editOCRDateValue(string data, string title, OCRViewActivity.PropertyType type)
        {
        }
    }

    public class OCRScanWebViewClient : WebViewClient
    {
        protected Activity _activity;
        protected WebView _view;
        protected ProgressDialog _progressDlgLoading;

        public OCRScanWebViewClient(Activity activity) : base()
        {
            _activity = activity;

            // One dialog is created here and reused for every Show and Dismiss pair.
            _progressDlgLoading = new ProgressDialog(_activity, Application.TheApplication.ProgressDialogTheme);
            _progressDlgLoading.SetMessage(StringResourceAccessor.GetString("LOADING"));
            _progressDlgLoading.Indeterminate = true;
            _progressDlgLoading.SetCancelable(true);
        }

        /// <summary>
        /// PreLoading and PostLoading let callers bracket loads they start themselves.
        /// </summary>
        public void PreLoading()
        {
            _progressDlgLoading.Show();
        }

        public void PostLoading()
        {
            _progressDlgLoading.Dismiss();
        }

        public override void OnPageFinished(WebView view, string url)
        {
            _progressDlgLoading.Dismiss();

            base.OnPageFinished(view, url);

            // This runs after every finished page because a new page load drops earlier script
            // definitions.
            view.LoadUrl("javascript:window.alert = function(message) {{ window.INTERFACE.processContent( message ); }}");

            view.LoadUrl("javascript:window.setLanguage = function(language) {{ window.INTERFACE.processLanguage( language ); }}");
        }

        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            // The dialog shown on navigation is dismissed again in OnPageFinished.
            _progressDlgLoading.Show();

            return base.ShouldOverrideUrlLoading(view, url);
        }
    }
}

/*
 * Exposes native actions to page JavaScript through the INTERFACE object that
 * ActivityWebViewClient wires into each page: AJAX state, barcode scanning, syncs, navigation,
 * close and adding a pkpass to a wallet app. Bridge calls arrive off the UI thread, so methods
 * that touch views or dialogs run their work through SafeRunOnUiThread or PostDelayed. The
 * downloaded pkpass file name is kept across instance-state saves so CleanUp can delete that file
 * later. The close handling works with the PreventCloseFromRunning flag that the bankid link
 * handling sets.
 */
using System;
using Android.Views;
using Android.Webkit;
using Android.OS;
using Android.Content;
using Android.Support.V7.App;
using Android.App;
using Android.Widget;
using Android.Graphics.Drawables;
using ZXing;
using System.IO;
using Java.Interop;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using ZXing.Mobile;
using Java.Net;
using Environment = Android.OS.Environment;
using Android.Content.PM;
using Android.Net;
using Android.Support.V4.App;
using ActivityFlags = Android.Content.ActivityFlags;

namespace com.torrolix.mobile.droid
{
    public class WebViewScriptInterface : Java.Lang.Object
    {
        protected WebView _view;
        protected WebViewActivity _activity;
        protected ProgressDialog _progressDlgLoading;
        public const string shareNameExtension = ".pkpass";
        /// <summary>
        /// Name of the last downloaded pkpass file under the LocalContentUriConverter base
        /// directory; empty when there is nothing to delete.
        /// </summary>
        protected string _pkpassFileName;

        public WebViewScriptInterface(WebViewActivity activity, WebView view)
        {
            _view = view;
            _activity = activity;
            _progressDlgLoading = new ProgressDialog(_activity, Application.TheApplication.ProgressDialogTheme);
            _progressDlgLoading.SetMessage(StringResourceAccessor.GetString("LOADING"));
            _progressDlgLoading.Indeterminate = true;
            _progressDlgLoading.SetCancelable(true);
        }

        public void OnSaveInstanceState(Bundle outState)
        {
            outState.PutString("PkPassFileName", _pkpassFileName);
        }

        public void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            _pkpassFileName = savedInstanceState.GetString("PkPassFileName", "");
        }

        /// <summary>
        /// Clears the stored name and then deletes the file, so a second call does nothing.
        /// </summary>
        public void CleanUp()
        {
            if (!string.IsNullOrEmpty(_pkpassFileName))
            {
                using (var pkpassFileToDelete = new Java.IO.File(LocalContentUriConverter.GetBaseDir() + "/" + _pkpassFileName))
                {
                    _pkpassFileName = "";
                    pkpassFileToDelete.Delete();
                }
            }
        }

        /// <summary>
        /// Escapes text for a single-quoted JavaScript literal inside a javascript: URL;
        /// backslashes are doubled first so the backslashes added later are not doubled again.
        /// Example: it's becomes it\'s, and a line break becomes \n.
        /// </summary>
        private static string EscapeJavaScriptString(string value)
        {
            if (value == null)
            {
                return "";
            }
            // A '%' becomes \x25 so that it cannot be read as the start of a percent-escape when
            // the javascript: URL is loaded.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("%", "\\x25");
        }

        async void ShowScanner() {
            _activity.ScanIdentifierInProgress = true;
			var scanner = new MobileBarcodeScanner();
			scanner.CancelButtonText = StringResourceAccessor.GetString("CANCEL");
			scanner.FlashButtonText = StringResourceAccessor.GetString("FLASH");
            scanner.TopText = StringResourceAccessor.GetString("SCAN_BARCODE");
			scanner.UseCustomOverlay = false;
			// Waits for the scan without blocking the UI thread; a cancelled scan gives null and
			// leaves the field unchanged.
			var result = await scanner.Scan();
			if (result != null) {
                // Writes the scanned text into the page element with id idText.
                _view.LoadUrl (string.Format ("javascript:document.getElementById('idText').value = '{0}'", EscapeJavaScriptString(result.Text)));	
            }
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public void ajaxStart(string @event, string request, string settings)
        {
            // Read by ActivityWebViewClient.ShouldInterceptRequest, which skips the cache while
            // this is true.
            _activity.AjaxInProgress = true;
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public void ajaxComplete(string @event, string request, string settings)
        {
            _activity.AjaxInProgress = false;
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public async void scanIdentifier()
        {
			// JavaScript bridge calls come in on a background thread, so the scanner UI is started
			// on the UI thread.
			Helpers.SafeRunOnUiThread(_activity, () => { ShowScanner(); });
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public void todoHandled()
        {
			// Runs the same two core syncs as goBack, but stays on the current page.
			var instance = CoreFacade.Instance;
			instance.Sync(1, true);
            instance.Sync(8192, true);
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
		public void goBack()
        {
			var instance = CoreFacade.Instance;
			instance.Sync(1, true);
            instance.Sync(8192, true);
			Helpers.SafeRunOnUiThread(_activity, ()=>	{
				_activity.OnBackPressed();	
			});
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public void closeDialog()
        {
        	Helpers.SafeRunOnUiThread(_activity, ()=>	{
				_activity.GoBack();
			});
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public void close()
        {
            // Waits 100 ms, then ignores the close once if a bankid launch has just set
            // PreventCloseFromRunning, clearing the flag so a later close goes through.
            _view.PostDelayed(() => {
                if (_activity.PreventCloseFromRunning) {
                    Utilities.WriteLine("Close was called but ignored due to that bankid activity was just launched.");
                    _activity.PreventCloseFromRunning = false;
                    return;
                }

                Helpers.SafeRunOnUiThread(_activity, () => {
                    // Otherwise it reloads the first entry in the back/forward list with
                    // authentication added, after clearing the history so that page becomes the
                    // new start.
                    string url = _view.CopyBackForwardList().GetItemAtIndex(0).Url;
                    _view.ClearHistory();
                    WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);
                });
            }, 100L);
        }

        [Android.Webkit.JavascriptInterface]
        [Java.Interop.Export]
        public async void addToPassbook(Java.Lang.String content)
        {
			Helpers.SafeRunOnUiThread(_activity, async () =>
			{
				// Without a network connection it shows a toast and stops before any download.
				if (!Helpers.HasNetworkConnection(_activity))
				{
					Toast.MakeText(_activity, string.Format(StringResourceAccessor.GetString("NETWORK_ERROR")), ToastLength.Long).Show();
					return;
				}
				var pkpassUrl = content.ToString();

				Utilities.WriteLine("PKPass: {0}", pkpassUrl);

				var shareIntent = new Intent();
				shareIntent.SetAction(Intent.ActionView);
				Android.Net.Uri receiptUri = null;
	
				_progressDlgLoading.Show();
				// The file name combines a localized prefix, a new GUID and .pkpass, so each
				// download gets its own file, which CleanUp deletes later.
				_pkpassFileName = StringResourceAccessor.GetString("SHARE_NAME_RECEIPT") + "." + Guid.NewGuid().ToString() + shareNameExtension;
				try
				{
					var localUri = await Utilities.GetImageAsyncTask<Android.Net.Uri>(pkpassUrl, false, new LocalContentUriConverter(_pkpassFileName));
					receiptUri = localUri;
				}
				catch (Exception)
				{
					// Every failure path dismisses the loading dialog before it returns.
					_progressDlgLoading.Dismiss();
					return;
				}
	
				if (receiptUri == null)
				{
					_progressDlgLoading.Dismiss();
					return;
				}
	
				_progressDlgLoading.Dismiss();
				shareIntent.SetDataAndType(receiptUri, "application/vnd.apple.pkpass");
				// If any app can view the pkpass MIME type, the file opens there with request code
				// 100; if the start fails, the name is cleared so CleanUp keeps the file.
				if (_activity.PackageManager.QueryIntentActivities(shareIntent, 0).Count > 0)
				{
					try {
						_activity.StartActivityForResult(shareIntent, 100);						
					}
					catch (Exception ex)
					{
						Utilities.WriteLine("Exception: {0}", ex.Message);
						_pkpassFileName = "";
					}
						return;
				}
				
				// With no app for the pass, the user is offered an install of the wallet app from
				// its store listing.
				new DialogHelper(_activity.SupportFragmentManager, _activity).AskForConfirmation(
			        StringResourceAccessor.GetString("NO_PASSBOOK_APP_INSTALLED_TITLE"),
			        StringResourceAccessor.GetString("NO_PASSBOOK_APP_INSTALLED"),
			        StringResourceAccessor.GetString("INSTALL_PASSWALLET"),
					StringResourceAccessor.GetString("CANCEL"), result => 
			    {
			    	if (result.Result == DialogHelper.DialogResult.OK)
			    	{
						var goToMarket = new Intent();
						goToMarket.SetFlags(ActivityFlags.NewTask);
						goToMarket.SetAction(Intent.ActionView);

						
						var encodedReferrer = "";
						try
						{
							// Make it possible for us to track which referral sites, for instance what apps, uses our functionality
							encodedReferrer = URLEncoder.Encode(receiptUri.ToString(), "UTF-8");
							// The encoded local receipt URI is passed as the store referrer
							// parameter; if encoding fails, it is left out.
							encodedReferrer = "&referrer=" + encodedReferrer;
						}
						catch (Java.IO.UnsupportedEncodingException)
						{
							encodedReferrer = "";
						}
						var referrerQueryParam = encodedReferrer;
						try
						{
							// Tries the market: scheme first, and falls back to the web store URL
							// when no activity handles market: links.
							goToMarket.SetData(Android.Net.Uri.Parse("market://details?id=com.attidomobile.passwallet" + referrerQueryParam));
							_activity.StartActivity(goToMarket);
						}
						catch (ActivityNotFoundException)
						{
							goToMarket.SetData(Android.Net.Uri.Parse("http://play.google.com/store/apps/details?id=com.attidomobile.passwallet" + referrerQueryParam));
							_activity.StartActivity(goToMarket);
						}
			    	}
			    });
            });
        }
    }
}

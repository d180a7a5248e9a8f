/*
 * Bridges JavaScript in the login WebView to native code: the methods marked with
 * JavascriptInterface and Export are the ones the page can call. close is reached when the page
 * calls window.close, which the WebView client reroutes to this object; after a short delay it
 * either drops the call or reloads the first page in the history with authentication added.
 * processContent receives the page text once an authentication token URL has loaded and passes it
 * on with device details. The activity's PreventCloseFromRunning flag is shared with the WebView
 * client, which sets it while an external app is being opened.
 */
using System;
using Android.Webkit;
using Java.Interop;
using Java.Lang;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public class JavaScriptInterface : Java.Lang.Object
    {
        /// <summary>
        /// The activity's PreventCloseFromRunning flag and back arrow are shared with
        /// LoginWebViewClient through this reference.
        /// </summary>
        protected LoginActivity _activity;
        protected WebView _view;
        protected bool _newPassRequired;

        public JavaScriptInterface(LoginActivity activity, WebView view, bool newPassRequired = false) : base()
        {
            _activity = activity;
            _view = view;
            _newPassRequired = newPassRequired;
        }

        [JavascriptInterface]
        [Export]
        public void close()
        {
            Utilities.WriteLine("Close was called");
            // The 100 ms delay runs the check on the view's handler, so the flag set just before a
            // link hands off to another app is seen and the close is dropped.
            _view.PostDelayed(() =>
            {
                if (_activity.PreventCloseFromRunning)
                {
                    Utilities.WriteLine("Close was called but ignored due to that bankid activity was just launched.");
                    // Clearing the flag here means only one close is swallowed per hand-off, even
                    // though the client also clears it after 2000 ms.
                    _activity.PreventCloseFromRunning = false;
                    return;
                }
            
                // JavaScript interface calls do not arrive on the UI thread, and Android requires
                // WebView calls to be made on the UI thread.
                Helpers.SafeRunOnUiThread(_activity, () =>
                {
                    // Index 0 is the oldest entry, the first page loaded. Its URL is read before
                    // ClearHistory so that the reload starts a fresh back stack.
                    string originalUrl = _view.CopyBackForwardList().GetItemAtIndex(0).Url;
                    _view.ClearHistory();
                    // Reload the URL and add some authentication headers to the new URL
                    WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, originalUrl, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS);
                });
            }, 100);
        }


        [JavascriptInterface]
        [Export]
        public void processContent(string content)
        {
            string osVersion, deviceId;
            // GetMobileParams returns the app version and fills osVersion and deviceId through the
            // out parameters.
            var appVersion = Push.FCMRegister.GetMobileParams(out osVersion, out deviceId, _activity);
            Utilities.PostLoginPageFinished(appVersion, osVersion, content, deviceId);
            // The token page ends the login flow, so there is no page left to go back to.
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
        }

        
        private void setVisible()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }


        private void setBackVisible()
        {
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
        }


        private void setBackMenuVisible()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }


        private void displayAll()
        {
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
        }


        private void logoutUser()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }

        private void beginAccount()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }


        private void openClaim()
        {
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
        }


        private void setClaimWebViewVisible()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }


        private void closeClaimDetails()
        {
            _activity.SetBackArrowVisibility(Android.Views.ViewStates.Gone);
        }


        private void claimsDetailsIsClosed()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }


        private void cameraIsClosed()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }

        private void showHeader()
        {
            _view.Visibility = Android.Views.ViewStates.Visible;
        }
    }
}

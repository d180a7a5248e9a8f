/*
 * Runs the launcher screen: it shows a login page in a WebView, waits for the core layer to finish
 * loading the signed-in person, then opens MainActivity. It also accepts shared or viewed images,
 * PDFs, text and links, and passes them to OCRViewActivity. OnCreate sets up the view, dialogs,
 * cookies and event handlers. OnResume turns the incoming intent into flags and calls Continue,
 * which loads the login page, starts a person sync or acts at once. HandleUpdateDone reacts to the
 * finished person sync; _continued makes it move on only once between a resume and the next pause.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Webkit;
using Android.Widget;
using Android.Views;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.droid.Push;

using Java.Lang.Reflect;
using Firebase;
using Android.Content;
using Uri = Android.Net.Uri;
using IntentFlags = Android.Content.ActivityFlags;
using System.Threading;
using System.Text;
using Java.Net;
using Android.Net;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Views.InputMethods;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Launcher activity locked to portrait. The filters accept browsable http/https links to one
	/// host, SEND of JPEG and PNG images, and SEND or VIEW of GIF images and PDFs.
	/// </summary>
	[Activity(Label = "@string/app_name"
			, MainLauncher = true
			, Theme = "@style/SparaKvittot.Theme7.Login"
			, ScreenOrientation = ScreenOrientation.Portrait
			, WindowSoftInputMode = SoftInput.AdjustResize)]
	[IntentFilter(new string[] { "android.intent.action.VIEW" }, Categories = new string[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" }, AutoVerify = true, DataHost = "syvitia.torrolix.com", DataSchemes = new string[] { "http", "https" })]
	[IntentFilter(new string[] { "android.intent.action.SEND" }, Categories = new string[] { "android.intent.category.DEFAULT" }, DataMimeType = "image/jpeg")]
	[IntentFilter(new string[] { "android.intent.action.SEND" }, Categories = new string[] { "android.intent.category.DEFAULT" }, DataMimeType = "image/png")]
	[IntentFilter(new string[] { "android.intent.action.SEND", "android.intent.action.VIEW" }, Categories = new string[] { "android.intent.category.DEFAULT" }, DataMimeType = "image/gif")]
	[IntentFilter(new string[] { "android.intent.action.VIEW", "android.intent.action.SEND" }, Categories = new string[] { "android.intent.category.DEFAULT" }, DataMimeType = "application/pdf")]
	public class LoginActivity : AppCompatActivity
	{
		// Permissions requested with request code 1 by HandleIntentDocument. Only write storage is
		// listed, and it is the one permission whose result OnRequestPermissionsResult stores.
		protected string[] _myPermissions = new string[] {Android.Manifest.Permission.WriteExternalStorage};

		public bool PreventCloseFromRunning
		{
			get;
			set;
		}

		// Called from OnCreate and again when a result with request code 35 arrives. Only the
		// write-storage result is kept in _hasStoragePermission.
		private void InitializePermissions()
        {
			Permission hasCamera = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera);
			Permission hasWritePermission = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage);

			_hasStoragePermission = hasWritePermission == Permission.Granted;
		}

		// The system property that names the runtime library, and the three library file names
		// that getCurrentRuntimeValue maps to readable runtime names.
		private static readonly String SELECT_RUNTIME_PROPERTY = "persist.sys.dalvik.vm.lib";
		private static readonly String LIB_DALVIK = "libdvm.so";
		private static readonly String LIB_ART = "libart.so";
		private static readonly String LIB_ART_D = "libartd.so";
		// Reads the property through reflection on android.os.SystemProperties.get(String,
		// String), because that class is not public API. Every failure returns a descriptive
		// string instead of throwing, so the caller always gets text. A value that matches no
		// known library is returned unchanged.
		private string getCurrentRuntimeValue()
		{
			try
			{
				Java.Lang.Class systemProperties = Java.Lang.Class.ForName("android.os.SystemProperties");
				try
				{
					// The empty Java string is only a source for java.lang.String's class, which
					// the two-string method signature needs.
					Java.Lang.String s = new Java.Lang.String();
					Method get = systemProperties.GetMethod("get", s.Class, s.Class);

					if (get == null)
					{
						return "WTF?!";
					}
					else
					{
						try
						{
							// The method is static, so the class object is passed as receiver.
							// "Dalvik" comes back when the property is unset; it matches none of
							// the library names and is returned as is at the end.
							string value = get.Invoke(systemProperties, SELECT_RUNTIME_PROPERTY, /* Assuming default is */"Dalvik").ToString();
							if (LIB_DALVIK.Equals(value))
							{
								return "Dalvik";
							}
							else if (LIB_ART.Equals(value))
							{
								return "ART";
							}
							else if (LIB_ART_D.Equals(value))
							{
								return "ART debug build";
							}

							return value;
						}
						catch (Java.Lang.IllegalAccessException)
						{
							return "IllegalAccessException";
						}
						catch (Java.Lang.IllegalArgumentException)
						{
							return "IllegalArgumentException";
						}
						catch (Java.Lang.Reflect.InvocationTargetException)
						{
							return "InvocationTargetException";
						}
					}
				}
				catch (Java.Lang.NoSuchMethodException)
				{
					return "SystemProperties.get(String key, String def) method is not found";
				}
			}
			catch (Java.Lang.ClassNotFoundException)
			{
				return "SystemProperties class is not found";
			}
		}

		// Firebase token last fetched or read in HandleUpdateDone before it is registered on a
		// background thread.
		public string token;
		protected WebViewClient _webViewClient;
		protected WebView _view;
		public ProgressDialog _progressDlg;
		protected Application _app;
		// Set the first time the activity moves on to a document, a password page or MainActivity.
		// OnPause clears it so a later resume can move on again.
		protected bool _continued = false;
		protected bool _logout = false;
		// Set by OnResume once an incoming document URI is known. While set, Continue and
		// HandleUpdateDone route to HandleIntentDocument instead of MainActivity.
		protected bool _handleIntentDocument = false;
		// Set by a browsable account-creation, activation, reset or confirmation link.
		// HandlePassword clears it before loading _accountPasswordURL.
		protected bool _handlePassword = false;
		private ImageView _arrowBack;
		// Local file path of the incoming document. For a shared text extra it briefly holds the
		// text itself until the background task replaces it with a resolved path.
		protected string _documentToHandleLocalPath;
		protected ProgressDialog _progressDlgAnalyzing;
		protected Store _OCRSuggestedStore;
		protected Uri _uriDocumentToHandle;
		protected byte[] _documentBuffer;
		protected string _incomingDataMimeType;
		// True while a background task downloads a shared link. OnResume then skips Continue, and
		// the task calls Continue itself when it is done.
		protected bool _incomingDocumentInProgress;
		protected Stream _incomingDocumentStream;
		private bool _hasStoragePermission;
		// Persisted under the key below once the user has refused storage access in a way that
		// stops the system from showing a rationale. It switches HandleIntentDocument from asking
		// again to showing an explanation dialog.
		private bool _askedForPermissionsDenied;
		protected const string PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA = "PrefKeyAskedForPermissionDeniedROA";
		// Stays true while the system permission dialog, or the confirmation dialog shown after a
		// refusal, is open. This keeps HandleIntentDocument from starting a second request.
		private bool _requestForPermissionsInProgress;
		// Once set by HandleUnauthorizedAccess, HandleUpdateDone ignores every later sync result,
		// and no navigation to MainActivity happens.
		private bool _gotUnauthorizedAccess;

		// Comes from the "new_pass_required" extra. It makes Continue add the username to the
		// login URL and makes HandleUnauthorizedAccess ignore the event.
		private bool _newPasswordRequired;
		private string _newPasswordRequiredUsername;
		// Target URL for the password flow. OnResume builds it from a browsable link.
		protected string _accountPasswordURL = "";

		// Setup order matters: the permission state and the persisted refusal flag are read before
		// the view exists. The Synchronized event is not subscribed here but in Continue, so that
		// OnPause can balance it.
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			PreventCloseFromRunning = false;

			Utilities.WriteLine("Creating LoginActivity ------------------------>");

			InitializePermissions();

			_askedForPermissionsDenied = ApplicationPreferencesFactory.Preferences (this).GetBoolean (PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA);

            _app = (Application)ApplicationContext;
			Helpers.CreateGAScreenView(_app.GATracker, "Login");

			SetContentView(Resource.Layout.login_view);
			// The back arrow starts hidden. A click steps back in the WebView history and then
			// hides the arrow again through the default argument of SetBackArrowVisibility.
			_arrowBack = FindViewById<ImageView>(Resource.Id.imageViewArrowLeft);
			_arrowBack.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.back_arrow, 0, 0));

			_arrowBack.Visibility = ViewStates.Gone;
			_arrowBack.Click += (object sender, EventArgs e) =>
			{
				if (_view.CanGoBack())
				{
					_view.GoBack();
				}

				SetBackArrowVisibility();
			};

			// The cache is cleared on every create, and the custom client gets this activity so it
			// can call back into it.
			_view = FindViewById<LoginWebView>(Resource.Id.webview);
			_view.ClearCache(true);
			_webViewClient = new LoginWebViewClient(this);
			_view.SetWebViewClient(_webViewClient);

			// SafeBrowsingEnabled exists only from API level 26, so older devices skip it.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 26)
			{
				_view.Settings.SafeBrowsingEnabled = false;
			}

			// JavaScript is required by the login page and by the "INTERFACE" bridge. Saving form
			// data and passwords is turned off, and old form data is cleared.
			_view.Settings.JavaScriptEnabled = true;
			_view.Settings.SaveFormData = false;
			_view.Settings.SavePassword = false;
			_view.Settings.DomStorageEnabled = true;
			_view.ClearFormData();
			// Any exception from setting the mixed-content mode is swallowed, so setup goes on
			// either way.
			try { _view.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode; } catch { }

			// A device UUID is generated once and kept. Format "N" gives 32 hex digits without
			// hyphens.
			if (ApplicationPreferencesFactory.Preferences(this).GetString("UUID").Length == 0)
			{
				ApplicationPreferencesFactory.Preferences(this).PutString("UUID", System.Guid.NewGuid().ToString("N")).Apply();
			}

			// Extras that OnCreate reads once per create. A later intent delivered to the same
			// instance does not refresh them.
			_logout = Intent.GetBooleanExtra("logout", false);
			_newPasswordRequired = Intent.GetBooleanExtra("new_pass_required", false);
			_newPasswordRequiredUsername = Intent.GetStringExtra("new_pass_required_username");

			// The JavaScript bridge is exposed to the page as "INTERFACE" and is told whether a
			// new password is required.
			_view.AddJavascriptInterface(new JavaScriptInterface(this, _view, _newPasswordRequired), "INTERFACE");

			// Two modal, non-cancelable spinners: one for loading data, one for OCR analysis.
			// OnPause and OnDestroy dismiss only the first.
			_progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));
			_progressDlg.Indeterminate = true;
			_progressDlg.SetCancelable(false);

			_progressDlgAnalyzing = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progressDlgAnalyzing.SetMessage(StringResourceAccessor.GetString("OCR_ANALYZING_RECEIPT"));
			_progressDlgAnalyzing.Indeterminate = true;
			_progressDlgAnalyzing.SetCancelable(false);

			// A saved region cookie is restored unless this is a logout.
			_regionCookie = ApplicationPreferencesFactory.Preferences(context: this).GetString("regionCookie");
			if (!_logout && !string.IsNullOrEmpty(_regionCookie))
			{
				var url = AppTargetSelector.Instance.CurrentTarget.NewLoginURL;
				url = url.Substring(0, url.IndexOf("login/") + "login".Length);
				Android.Webkit.CookieManager.Instance.SetCookie(url, _regionCookie);
			}

			// Each subscription here is undone in OnDestroy.
			_app.NewReceiptNotification += HandleNewReceiptNotification;
			_app.NewOfferNotification += HandleNewOfferNotification;
			_app.NewMessageNotification += HandleNewMessageNotification;
			_app.NewExpenseNotification += HandleNewExpenseNotification;

			Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;
		}

		// With no argument the arrow is hidden. The call does nothing if the arrow view has not
		// been found yet.
		public void SetBackArrowVisibility(ViewStates vs = ViewStates.Gone)
        {
			if (_arrowBack != null)
            {
				_arrowBack.Visibility = vs;
            }

		}

		// Acts at most once, and never while a new password is required. It unsubscribes itself
		// and the sync handler, clears the application's unauthenticated flag after 10 seconds
		// through the view's message queue, and closes this activity.
		void HandleUnauthorizedAccess(object sender, EventArgs e)
		{
			if (!_newPasswordRequired && !_gotUnauthorizedAccess)
			{
				_gotUnauthorizedAccess = true;

				Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

				CoreFacade.Instance.Synchronized -= HandleUpdateDone;

				_view.PostDelayed(() =>
				{
					Application.TheApplication.GotUnAuthenticationEvent = false;
				}, 10000);

				this.Finish();
			}
		}

		// Raised by CoreFacade when a sync finishes, possibly off the UI thread, so the work is
		// posted with SafeRunOnUiThread.
		protected void HandleUpdateDone(object sender, EventArgs args)
		{
			Utilities.WriteLine("LoginActivity: " + ToString() + " is starting next activity");

			if(this._gotUnauthorizedAccess)
			{
				return;
			}

			if (args is UpdateFinishedEventArgs)
			{
				Utilities.WriteLine("-----------------> Got UpdateFinishEventArgs: {0} - {1} - {2}", (args as UpdateFinishedEventArgs).UpdateType, (args as UpdateFinishedEventArgs).AffectedIdentifiers != null && (args as UpdateFinishedEventArgs).AffectedIdentifiers.Count > 0);

				// Only a finished Person update while logged in moves the flow on; every other
				// update type is ignored.
				if ((args as UpdateFinishedEventArgs).UpdateType == UpdateType.Person && Utilities.LoginInfo.LoggedIn)
				{
					Helpers.SafeRunOnUiThread(this, () =>
					{
						_progressDlg.Dismiss();

						// If several Person updates finish in a row, only the first one navigates,
						// until OnPause clears _continued.
						if (!_continued)
						{
							_continued = true;

							if (_handleIntentDocument)
							{
								HandleIntentDocument();
							}
							else if (_handlePassword)
							{
								HandlePassword();
							}
							else
							{
								// A cached token is registered directly. Otherwise Firebase is
								// initialised and a token is fetched on a new thread, because
								// FirebaseInstanceId.GetToken blocks. Registration exceptions are
								// swallowed so login goes on.
								if (MyFirebaseIIDService.GetToken() != null)
								{
									token = MyFirebaseIIDService.GetToken();
									new Thread(new ThreadStart(() =>
									{
										try {
										FCMRegister.Register(this.ApplicationContext, token);
										}
										catch { }
									})).Start();
								}
								else
                                {
									var app = FirebaseApp.InitializeApp(Android.App.Application.Context);

									new Thread(new ThreadStart(() => {
										try {
											token = Firebase.Iid.FirebaseInstanceId.Instance.GetToken(app.Options.GcmSenderId,
												 Firebase.Messaging.FirebaseMessaging.InstanceIdScope);
											FCMRegister.Register(this.ApplicationContext, token);
										}
										catch { }
									})).Start();
								}

								// Requests custom field scripts and the person before MainActivity
								// starts.
								CoreFacade.Instance.Sync(UpdateType.CustomFieldScripts, UpdateType.Person);
								// Coming from a to-do notification or from the splash screen, this
								// intent's extras are copied to MainActivity so it sees them.
								// Otherwise MainActivity starts without extras.
								if(_showTodos || _fromSplash)
                                {
									if (!_gotUnauthorizedAccess)
									{
										Intent mainActivityIntent = new Intent(this, typeof(MainActivity));
										mainActivityIntent.PutExtras(Intent);
										Application.TheApplication.GotUnAuthenticationEvent = false;
										StartActivity(mainActivityIntent);
									}
                                }
                                else if (!_gotUnauthorizedAccess)
                                {
									Application.TheApplication.GotUnAuthenticationEvent = false;
									StartActivity(typeof(MainActivity));
                                }
							}
						}
					});
				}
			}
		}

		// The flag is cleared first so later Continue or HandleUpdateDone calls don't load the
		// page again. The page loads with authentication added.
		protected void HandlePassword()
		{
			_handlePassword = false;
			WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, _accountPasswordURL, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);
		}

		protected override void OnStop ()
		{
			base.OnStop ();
		}

		// Continue subscribes Synchronized on every resume, so it is removed here to keep exactly
		// one handler per resume. _continued is reset so the next resume can move on again.
		protected override void OnPause ()
		{
			base.OnPause ();

			_continued = false;

			CoreFacade.Instance.Synchronized -= HandleUpdateDone;

			if (_progressDlg.IsShowing)
			{
				_progressDlg.Dismiss();
			}
		}

		// The dialog is released, and the notification and unauthorized-access handlers are
		// removed, so the application no longer holds this activity.
		protected override void OnDestroy ()
		{
			_progressDlg.Dismiss ();
			_progressDlg.Dispose ();

			_app.NewReceiptNotification -= HandleNewReceiptNotification;
			_app.NewOfferNotification -= HandleNewOfferNotification;
			_app.NewMessageNotification -= HandleNewMessageNotification;
			_app.NewExpenseNotification -= HandleNewExpenseNotification;

			Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

			base.OnDestroy ();
		}

		private bool _showTodos = false;
		private bool _fromSplash = false;

		/// <summary>
		/// This tracks wether we have requested the resume logic to be run or not. If we have, onResume is being called twice due to
		/// returning from the DialogActivity.cs
		/// </summary>
		private bool _resumeCalled = false;

		// When true, a resume after the first one restarts a Person sync and shows the spinner if
		// no Person sync is running.
		public bool _shouldBeSynchronizing = false;
		private string _regionCookie;

		// Turns the current intent into flags before Continue runs. A browsable link selects the
		// password flow or the to-do list. Any other intent with an action is treated as a shared
		// or viewed document.
		protected override void OnResume ()
		{
			base.OnResume ();

			var action = Intent.Action;

			if (Intent.HasExtra("param_notification_show_todos"))
			{
				_showTodos = this.Intent.GetBooleanExtra("param_notification_show_todos", false);
			}

			if (Intent.HasExtra("from_splash"))
			{
				_fromSplash = this.Intent.GetBooleanExtra("from_splash", false);
			}

			if (!string.IsNullOrEmpty(action))
			{
				if (Intent.Categories != null && Intent.Categories.Contains("android.intent.category.BROWSABLE"))
				{
					// Account creation and activation links get a mobile path. For example,
					// ".../member/person/create?t=1" becomes
					// ".../member/mobile-app/person/create?t=1". Reset and confirmation links are
					// used unchanged.
					if (Intent.DataString.Contains("member/person/create") || Intent.DataString.Contains("member/person/activate"))
					{
						_accountPasswordURL = Intent.DataString.Replace("member/", "member/mobile-app/");
						_handlePassword = true;
					}
					else if (Intent.DataString.Contains("api/person/resetPassword") || Intent.DataString.Contains("api/person/confirmExtraRecipient"))
					{
						_accountPasswordURL = Intent.DataString;
						_handlePassword = true;
					}
					else if (Intent.DataString.Contains("consumer/todos"))
                    {
						_showTodos = true;
					}
				}
				else
				{
					// VIEW intents often carry no explicit type, so the content resolver is asked
					// for the URI's type. A wildcard image type is treated as JPEG so the later
					// image checks and file extensions work.
					_incomingDataMimeType = Intent.Type;
					if (_incomingDataMimeType == null)
						_incomingDataMimeType = Intent.ResolveType(ContentResolver);

					if (_incomingDataMimeType == "image/*")
						_incomingDataMimeType = "image/jpeg";

					if (action == Intent.ActionSend || action == Intent.ActionView)
					{
						// Without a type the method returns before Continue, so nothing is loaded
						// on this resume.
						if (string.IsNullOrEmpty(_incomingDataMimeType)) return;

						try
						{
							Utilities.WriteLine("Intent filter hit on typ {0} and action {1}", _incomingDataMimeType, action);

							if (_incomingDataMimeType == "application/pdf")
							{
								// SEND puts the content URI in EXTRA_STREAM, while VIEW puts it in
								// Data; each branch checks both.
								if (Intent.Data == null)
								{
									try
									{
										_uriDocumentToHandle = Intent.Extras.Get(Intent.ExtraStream) as Uri;
									}
									catch { }

									if (_uriDocumentToHandle != null)
										_handleIntentDocument = true;
								}
								else
								{
									_uriDocumentToHandle = Intent.Data;
									_handleIntentDocument = true;
								}
							}
							else if (_incomingDataMimeType.Contains("image/"))
							{
								if (Intent.Data == null)
								{
									try
									{
										_uriDocumentToHandle = Intent.Extras.Get(Intent.ExtraStream) as Uri;
									}
									catch { }

									if (_uriDocumentToHandle != null)
										_handleIntentDocument = true;
								}
								else
								{
									_uriDocumentToHandle = Intent.Data;
									_handleIntentDocument = true;
								}
							}
							else if (_incomingDataMimeType.Contains("text/plain"))
							{
								// Shared text is handled only if it contains an http or https
								// link. The link is resolved to a local file in the background,
								// and the task then calls Continue on the UI thread.
								if (Intent.Data == null)
								{
									var text = _documentToHandleLocalPath = Intent.Extras.GetCharSequence(Intent.ExtraText);

									if (text.Contains("http:") || text.Contains("https:"))
									{
										_incomingDocumentInProgress = true;

										Task.Run(() =>
									 {
										 Helpers.ResolveImagePath(this, Android.Net.Uri.Parse(text), ref _documentToHandleLocalPath);
										 _uriDocumentToHandle = Android.Net.Uri.FromFile(new Java.IO.File(_documentToHandleLocalPath));

										 if (_uriDocumentToHandle != null)
											 _handleIntentDocument = true;

										 _incomingDocumentInProgress = false;

										 Helpers.SafeRunOnUiThread(this, () =>
									   {
										   Continue();
									   });
									 });
									}
								}
								else
								{
									_uriDocumentToHandle = Intent.Data;
									_handleIntentDocument = true;
								}
							}

							// Turns the content URI into a local path when one is known now. For
							// the text case the background task sets the path instead.
							if (_uriDocumentToHandle != null)
								_documentToHandleLocalPath = ImageUtils.GetPathToImage(_uriDocumentToHandle, this);
						}
						catch { }
					}
				}
			}

			// A pending download defers Continue to the background task, so it is not run twice.
			if (!_incomingDocumentInProgress)
				Continue();
		}

		// Runs after every resume, or after a shared link has been downloaded. It decides between
		// closing, restarting a sync, loading a login page, the password flow, the document flow
		// and MainActivity.
		protected void Continue()
		{
			// A one-time preference clears both the WebView cookies and the java.net cookie store,
			// then resets itself.
			if (ApplicationPreferencesFactory.Preferences(this).GetBoolean("CLEAR_COOKIES_BEFORE_START"))
			{
				Helpers.RemoveCookies(this);
				((Java.Net.CookieManager)Java.Net.CookieHandler.Default).CookieStore.RemoveAll();
				ApplicationPreferencesFactory.Preferences(this).PutBoolean("CLEAR_COOKIES_BEFORE_START", false).Apply();
			}

			// Balanced by the removal in OnPause. Without that removal, each resume would add
			// another handler and navigation would run several times.
			CoreFacade.Instance.Synchronized += HandleUpdateDone;

			// A stored "quit" request closes this launcher at once and resets itself.
			if (ApplicationPreferencesFactory.Preferences(this).GetBoolean("quit"))
			{
				ApplicationPreferencesFactory.Preferences(this).PutBoolean("quit", false).Apply();

				Application.TheApplication.GotUnAuthenticationEvent = false;

				this.Finish();
				return;
			}

			// After the first run, a resume without a document only restarts a Person sync when
			// _shouldBeSynchronizing asks for it. A pending document falls through and is handled.
			var ourFirstTime = !_resumeCalled;

			if (_resumeCalled && !_handleIntentDocument)
			{
				if (_shouldBeSynchronizing && !CoreFacade.Instance.IsSynchronizing(UpdateType.Person))
				{
					// we might be requesting data again, if the logged in user was cancelled and returned to login
					CoreFacade.Instance.Sync(UpdateType.Person, true);

					if (_progressDlg != null)
						_progressDlg.Show();
				}

				return;
			}

			_resumeCalled = true;
			string sessionCookie = "";

			// Not logged in: with no stored token, the logout URL is loaded first so old web
			// cookies are dropped, then the login page follows.
			if (!Utilities.LoginInfo.LoggedIn && !_handlePassword)
			{
				if (string.IsNullOrEmpty(Utilities.LoginInfo.AuthenticationToken))
				{
					sessionCookie = "";

					// Due to an unexplicable behaviour (a bug?) WebViews loaded in non TOP_LEVEL activities cannot set cookies. The old way of logging out was to simply navigate to $$URL$$$/signout-cookies. So this call is necessary after all.
					WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, AppTargetSelector.Instance.CurrentTarget.LogoutURL, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);

					if (_logout)
						_logout = false;
				}

				// Either on first launch or after logout
				if (string.IsNullOrEmpty(sessionCookie))
				{
					// The username is URL-escaped. For example, "a b@c" becomes "a%20b%40c". A
					// null username becomes an empty value.
					if (_newPasswordRequired)
					{
						WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, AppTargetSelector.Instance.CurrentTarget.OldLoginURL + "?username=" + System.Uri.EscapeDataString(_newPasswordRequiredUsername ?? ""), WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);
					}
					else
					{
						WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, AppTargetSelector.Instance.CurrentTarget.OldLoginURL, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);
					}
				}
				else
				{
					WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, AppTargetSelector.Instance.CurrentTarget.OldLoginURL, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, true);
				}

			}
			else
			{
				// Logged in, or in the password flow: the password page comes first. With a loaded
				// person, the app moves on once. Without one, a Person sync is started, and
				// HandleUpdateDone finishes the job.
				if (_handlePassword)
				{
					HandlePassword();
				}
				else if (CoreFacade.Instance.Person != null)
				{
					// First move-on for this resume: handle the document, or register the token,
					// run a full sync and open MainActivity with this intent's extras.
					if (!_continued)
					{
						_continued = true;

						if (_handleIntentDocument)
						{
							HandleIntentDocument();
						}
						else
						{
							var token = MyFirebaseIIDService.GetToken();
							new Thread(new ThreadStart(() =>
							{
								try {
								FCMRegister.Register(ApplicationContext, token);
								}
								catch { }
							})).Start();							
							CoreFacade.Instance.SyncAll();
							CoreFacade.Instance.Sync(UpdateType.Person, UpdateType.Notifications, UpdateType.CustomFieldScripts);

							Intent mainActivityIntent = new Intent(this, typeof(MainActivity));
							mainActivityIntent.PutExtras(Intent);

							StartActivity(mainActivityIntent);
						}
					}
					else
					{
						// Already moved on in this resume: only a pending document or password
						// page is handled, and MainActivity is not started again.
						if (_handleIntentDocument)
						{
							HandleIntentDocument();
						}
						else if (_handlePassword)
						{
							HandlePassword();
						}
					}
				}
				else if (ourFirstTime || _shouldBeSynchronizing)
				{
					if (!CoreFacade.Instance.IsSynchronizing(UpdateType.Person))
					{
						CoreFacade.Instance.Sync(UpdateType.Person, true);
						_progressDlg.Show();
					}
				}
			}
		}

		/// <summary>Handles the intent document.</summary>
		protected void HandleIntentDocument()
		{
			// Returns while a permission dialog is open. The document is handled on a later call.
			if (_requestForPermissionsInProgress)
				return;

			// The persisted refusal is read again. If the system would still show a rationale, the
			// user has not blocked further prompts, so the flag is cleared and saved.
			_askedForPermissionsDenied = ApplicationPreferencesFactory.Preferences(this).GetBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA);

			if (_askedForPermissionsDenied)
			{
				for (int i = 0; i < _myPermissions.Length; i++)
				{
					if (this.ShouldShowRequestPermissionRationale(_myPermissions[i]))
					{
						_askedForPermissionsDenied = false;
						ApplicationPreferencesFactory.Preferences(this).PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA, _askedForPermissionsDenied).Apply();
					}
				}
			}

			// With no permission and no blocked prompts, the system is asked (request code 1) and
			// the method stops. If prompts are blocked, an explanation dialog is shown instead.
			if (!_hasStoragePermission && !_askedForPermissionsDenied)
			{
				_requestForPermissionsInProgress = true;
				RequestPermissions(_myPermissions, 1);
				return;
			}
			else if (!_hasStoragePermission)
			{
				Helpers.ShowLackOfPermissionsDialog(this, StringResourceAccessor.GetString("PERMISSIONS_REQUIRED_TEXT_STORAGE"), true);
				return;
			}

			// Images are read into _documentBuffer and then either sent for OCR or shown directly.
			if (_incomingDataMimeType.Contains("image/"))
			{
				// The answer is built here with CANCEL, so this path shows the general spinner and
				// opens OCRViewActivity without server analysis.
				var ask = new DialogHelper.AskResult(DialogHelper.DialogResult.CANCEL, null);
				if (ask.Result == DialogHelper.DialogResult.OK)
				{
					_progressDlgAnalyzing.Show();
				}
				else
				{
					_progressDlg.Show();
				}

				_OCRSuggestedStore = null;
				Stream iStream = null;

				try
				{
					// If the URI can't be opened, iStream stays null, and the failure toast below
					// reports it.
					iStream = ContentResolver.OpenInputStream(_uriDocumentToHandle);
				}
				catch
				{
				}

				if (iStream != null)
				{
					// The buffer size is the local file's length. It stays 0 when no local file
					// exists.
					int DEFAULT_BUFFER_SIZE = 0;

					if (string.IsNullOrEmpty(_documentToHandleLocalPath))
						Helpers.ResolveImagePath(this, _uriDocumentToHandle, ref _documentToHandleLocalPath, _incomingDataMimeType);

					if (!string.IsNullOrEmpty(_documentToHandleLocalPath))
					{
						var localFile = new Java.IO.File(_documentToHandleLocalPath);
						if (localFile.Exists())
						{
							// Reads until the file length is reached or the stream ends. For a
							// 10,000-byte file, reads of 4096, 4096 and 1808 bytes stop the loop
							// at 10,000.
							_documentBuffer = new byte[DEFAULT_BUFFER_SIZE = (int)localFile.Length()];
							int readTotal = 0, readCount;
							while (readTotal < DEFAULT_BUFFER_SIZE && (readCount = iStream.Read(_documentBuffer, readTotal, DEFAULT_BUFFER_SIZE - readTotal)) > 0)
								readTotal += readCount;
							localFile.Dispose();

							// After a full read the remaining count is 0, so this completes at
							// once. The continuation then closes the stream and routes the bytes.
							iStream.ReadAsync(_documentBuffer, readTotal, DEFAULT_BUFFER_SIZE - readTotal).ContinueWith(n =>
							{
								iStream.Close();
								iStream.Dispose();

								if (ask.Result == DialogHelper.DialogResult.OK)
								{
									GetOCRResponse(_documentBuffer, (response) =>
									{
										HandleOCRRespone(response);
									});
								}
								else
								{
									_progressDlg.Dismiss();

									// The preview gets a file URI, the create-new flag, no
									// analysis and the MIME type. The bytes travel through
									// Application.CameraPicture rather than the intent.
									var intent = new Intent(this, typeof(OCRViewActivity));
									intent.PutExtra("expense_preview_url", Uri.FromFile(new Java.IO.File(_documentToHandleLocalPath)).ToString());
									intent.PutExtra("param_ocr_create_new_receipt", true);
									intent.PutExtra("param_ocr_analyze", false);
									intent.PutExtra("param_ocr_mime_type", _incomingDataMimeType);
									Application.TheApplication.CameraPicture = new CameraPicture() { ImageArray = _documentBuffer };

									// Since user could cancel Android does not provide this.SetResult() here, therefore we will use StartActivityForResult() instead
									StartActivityForResult(intent, 23);
								}
							});
						}
						else
						{
							// If the path names no existing file, the whole stream is read, saved
							// as "IncomingImage" plus an extension taken from the MIME type, and
							// the path is updated by ref.
							Helpers.ReadStream(iStream, (bytes) =>
							{
								iStream.Close();
								iStream.Dispose();

								Helpers.SaveImageToFile(bytes, "IncomingImage" + Helpers.MimeToFileExtension(_incomingDataMimeType), ref _documentToHandleLocalPath, this);
								_documentBuffer = bytes;

								if (ask.Result == DialogHelper.DialogResult.OK)
								{
									GetOCRResponse(_documentBuffer, (response) =>
									{
										HandleOCRRespone(response);
									});
								}
								else
								{
									_progressDlg.Dismiss();
									var intent = new Intent(this, typeof(OCRViewActivity));

									intent.PutExtra("expense_preview_url", Uri.FromFile(new Java.IO.File(_documentToHandleLocalPath)).ToString());
									intent.PutExtra("param_ocr_create_new_receipt", true);
									intent.PutExtra("param_ocr_analyze", false);
									intent.PutExtra("param_ocr_mime_type", _incomingDataMimeType);
									Application.TheApplication.CameraPicture = new CameraPicture() { ImageArray = _documentBuffer };

									// Since user could cancel Android does not provide this.SetResult() here, therefore we will use StartActivityForResult() instead
									StartActivityForResult(intent, 23);
								}
							});
						}
					}
					else
					{
						// With no local path the stream is closed and the spinner dismissed.
						// Nothing else happens.
						iStream.Close();
						iStream.Dispose();

						if (ask.Result == DialogHelper.DialogResult.OK)
						{
							_progressDlgAnalyzing.Dismiss();
						}
						else
						{
							_progressDlg.Dismiss();
						}
					}
				}
				else
				{
					if (ask.Result == DialogHelper.DialogResult.OK)
					{
						_progressDlgAnalyzing.Dismiss();
					}
					else
					{
						_progressDlg.Dismiss();
					}
					Toast.MakeText(this, string.Format(StringResourceAccessor.GetString("FAILED_TO_OPEN_STREAM"), _uriDocumentToHandle), ToastLength.Short).Show();
				}
			}
			else if (_incomingDataMimeType == "application/pdf" || _incomingDataMimeType == "text/plain")
			{
				Stream iStream = null;

				try
				{
					iStream = ContentResolver.OpenInputStream(_uriDocumentToHandle);
				}
				catch
				{
				}

				if (iStream != null)
				{
					var file_extension = _incomingDataMimeType == "text/plain" ? ".txt" : ".pdf";
					int DEFAULT_BUFFER_SIZE = 2048;
					int len = 0;
					_documentBuffer = new byte[DEFAULT_BUFFER_SIZE];

					var outputDir = new Java.IO.File(GetExternalFilesDir(null), "SparaKvittotIntentFilterData");
					if (!outputDir.Exists())
					{
						outputDir.Mkdirs();
					}

					var localFile = new Java.IO.File(outputDir, "data" + file_extension);
					if (localFile.Exists())
					{
						localFile.Delete();
					}
					var outputStream = new Java.IO.FileOutputStream(localFile);
					// Copies in 2048-byte chunks until Read returns 0. A 5000-byte source gives
					// writes of 2048, 2048, 904 and 0 bytes.
					do
					{
						len = (int)iStream.Read(_documentBuffer, 0, DEFAULT_BUFFER_SIZE);
						outputStream.Write(_documentBuffer, 0, len);
					}
					while (len > 0);

					outputStream.Close();
					iStream.Close();

					// Couldnt figure out how to send the stream, so we save the output in a local file instead and read it again.
					Java.IO.FileInputStream localFileInput = new Java.IO.FileInputStream(localFile);
					// The copy is read back whole into a buffer of the file's length with a single
					// Read call.
					_documentBuffer = new byte[localFile.Length()];
					localFileInput.Read(_documentBuffer);
					localFileInput.Close();
					outputDir.Dispose();

					// Request code 23 makes OnActivityResult close this activity when the preview
					// returns.
					Intent intent = new Intent(this, typeof(OCRViewActivity));
					intent.PutExtra("expense_preview_url", Uri.FromFile(localFile).ToString());
					localFile.Dispose();

					intent.PutExtra("param_ocr_create_new_receipt", true);
					intent.PutExtra("param_ocr_analyze", false);
					intent.PutExtra("param_ocr_mime_type", _incomingDataMimeType);
					Application.TheApplication.CameraPicture = new CameraPicture() { ImageArray = _documentBuffer };

					// Since user could cancel Android does not provide this.SetResult() here, therefore we will use StartActivityForResult() instead
					StartActivityForResult(intent, 23);
				}
				else
				{
					Toast.MakeText(this, string.Format(StringResourceAccessor.GetString("FAILED_TO_OPEN_STREAM"), _uriDocumentToHandle), ToastLength.Short).Show();
				}
			}
		}

		// Any failure shows a toast on the UI thread and passes null to the callback.
		// HandleOCRRespone treats null as failure.
		private async void GetOCRResponse(byte[] content, Action<OCRResponse> action)
		{
			try
			{
				var response = await CoreFacade.Instance.GetOCRResponse(content);
				action(response);
			}
			catch (Exception)
			{
				Helpers.SafeRunOnUiThread(this, () =>
				{
					Toast.MakeText(this, StringResourceAccessor.GetString("OCR_ANALYZING_RECEIPT_FAILED"), ToastLength.Short).Show();
				});
				action(null);
			}
		}

		// Null only dismisses the analysis spinner. Otherwise the OCR suggestions are turned into
		// extras on the UI thread, and an empty string is used for every missing suggestion.
		private void HandleOCRRespone(OCRResponse response)
		{
			if (response == null)
			{
				Helpers.SafeRunOnUiThread(this, () =>
				{
					_progressDlgAnalyzing.Dismiss();
				});
				return;
			}

			Helpers.SafeRunOnUiThread(this, () =>
			{
				var intent = new Intent(this, typeof(OCRViewActivity));
				// The render URL is passed with the auth token added, so the preview can load it.
				intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(response.RenderUrl));

				if (response.Suggestions != null)
				{
					if (response.Suggestions.Store != null)
					{
						_OCRSuggestedStore = response.Suggestions.Store;
						intent.PutExtra("param_storeid", _OCRSuggestedStore.Id);
					}

					var amountValue = response.Suggestions.Amount != null ? response.Suggestions.Amount.ToString() : "";
					string purchaseDateValue;
					if (response.Suggestions.PurchaseDate != null)
					{
						// Today's time of day is added to the suggested date, and only the short
						// date string is kept. For a date at midnight the day therefore stays the
						// same.
						var now = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
						purchaseDateValue = (response.Suggestions.PurchaseDate + now).Value.ToShortDateString();
					}
					else
                    {
						// With no suggested date, today's UTC date is used, in the current
						// culture's short format.
						purchaseDateValue = DateTime.UtcNow.ToShortDateString();
					}

					var storeNameValue = response.Suggestions.Store != null ? response.Suggestions.Store.Name : string.Empty;
					var taxAmountValue = response.Suggestions.TaxAmount != null ? response.Suggestions.TaxAmount.ToString() : "";

					intent.PutExtra("param_amount", amountValue);
					intent.PutExtra("param_purchase_date", purchaseDateValue);
					intent.PutExtra("param_storename", storeNameValue);
					intent.PutExtra("param_tax_amount", taxAmountValue);
					intent.PutExtra("param_ocr_response_id", response.Id);
					intent.PutExtra("param_description", "");
				}

				intent.PutExtra("param_ocr_create_new_receipt", true);
				intent.PutExtra("param_ocr_mime_type", _incomingDataMimeType);
				_progressDlgAnalyzing.Dismiss();
				Application.TheApplication.CameraPicture = new CameraPicture() { ImageArray = _documentBuffer };

				StartActivityForResult(intent, 23);
			});
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnumAttribute] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			//Handle the case where we come back from the OS standard premissions aproval dialog
			if (requestCode == 35)
            {
				InitializePermissions();
			}

			// On return from the preview, the shared picture and the unauthenticated flag are
			// cleared, and the activity closes so the sharing app gets control back. This happens
			// only when a document was being handled.
			if (requestCode == 23 && _handleIntentDocument)
			{
				Application.TheApplication.CameraPicture = null;
				Application.TheApplication.GotUnAuthenticationEvent = false;

				this.Finish();
			}
		}

		// Records the write-storage result. On refusal, the rationale dialog either asks again or
		// gives up.
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

			// permissions and grantResults are parallel arrays, so the same index pairs each name
			// with its result.
			for (int i = 0; i < grantResults.Length; i++)
			{
				if (permissions[i] == Android.Manifest.Permission.WriteExternalStorage)
				{
					_hasStoragePermission = grantResults[i] == Android.Content.PM.Permission.Granted;
				}
			}

			if (!_hasStoragePermission)
			{
				for (int i = 0; i < permissions.Length; i++)
				{
					if (grantResults[i] == Android.Content.PM.Permission.Denied && ShouldShowRequestPermissionRationale(permissions[i]))
					{
						// The dialog's cancel or dismiss path asks the system again, while OK
						// closes a document flow with Canceled. Returning here leaves the
						// in-progress flag set until an answer comes.
						new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("PERMISSIONS_REQUIRED"), StringResourceAccessor.GetString("PERMISSIONS_REQUIRED_TEXT_STORAGE"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("PREVIOUS"), (DialogHelper.AskResult result) =>
						{
							if (result.Result == DialogHelper.DialogResult.CANCEL || result.Result == DialogHelper.DialogResult.DISMISS)
							{
								_requestForPermissionsInProgress = true;

								RequestPermissions(permissions, 1);
							}
							else
							{
								if (_handleIntentDocument)
								{
                                    this.SetResult(Result.Canceled);

									Application.TheApplication.GotUnAuthenticationEvent = false;
									this.Finish();
								}
							}
						});

						return;//If AlertDialog is showing we shall wait for the onclick event
					}
				}
				// No rationale can be shown, so further prompts are blocked. This is saved so
				// HandleIntentDocument shows its explanation dialog instead of asking.
				ApplicationPreferencesFactory.Preferences(this).PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA, true).Apply();
			}

			// Cleared only when no rationale dialog is waiting, which allows HandleIntentDocument
			// to request again.
			_requestForPermissionsInProgress = false;
		}

		/// <summary>Handles the new receipt notification.</summary>
		private void HandleNewReceiptNotification(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				Toast.MakeText(this, StringResourceAccessor.GetString("NEW_RECEIPT_AVAILABLE"), ToastLength.Short).Show();
			});
		}

		/// <summary>Handles the new expense notification.</summary>
		private void HandleNewExpenseNotification(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				Toast.MakeText(this, StringResourceAccessor.GetString("NEW_EXPENSE_AVAILABLE"), ToastLength.Short).Show();
			});
		}

		/// <summary>Handles the new message notification.</summary>
		private void HandleNewMessageNotification(object sender, EventArgs e)
		{
			// The notification sync starts before the toast so the new message is fetched.
			CoreFacade.Instance.Sync(UpdateType.Notifications, true);

			Helpers.SafeRunOnUiThread(this, () =>
			{
				Toast.MakeText(this, StringResourceAccessor.GetString("NEW_MESSAGE_AVAILABLE"), ToastLength.Short).Show();
			});
		}

		/// <summary>Handles the new offer notification.</summary>
		private void HandleNewOfferNotification(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				Toast.MakeText(this, StringResourceAccessor.GetString("NEW_OFFER_AVAILABLE"), ToastLength.Short).Show();
			});
		}

		// Back steps through the WebView history first. Only with no history left does the default
		// behaviour close the activity.
		public override void OnBackPressed()
		{
			if (_view.CanGoBack())
			{
				_view.GoBack();
			}
			else
			{
				base.OnBackPressed ();
			}
		}
	}
}

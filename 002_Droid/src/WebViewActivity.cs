/*
 * Hosts a WebView that shows either a remote URL or HTML held by the application, configured
 * entirely through intent extras. OnCreate builds the view, reads the extras, trims the on-disk
 * cache directory in the background and copies cookies from the .NET and Java cookie stores into
 * the WebKit cookie manager. The page itself is loaded only in OnResume, which returns early while
 * a permission request is open and hands off to the web view client while a vCard import is
 * pending. The options menu offers sharing a file and unlocking an expense report. Leaving through
 * back navigation returns an OK result flagged "from_webview" and saves the URL cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Java.IO;
using com.torrolix.mobile;
using com.torrolix.mobile.core;
using static com.torrolix.mobile.droid.Extensions;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using System.Threading.Tasks;
using Android.Support.V4.Content;
using Android.Provider;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Support.V7.App;


namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Output; (Expense) Preview WebView 
	/// </summary>
	[Activity (Label = "", Icon = "@drawable/icon", Theme = "@style/SparaKvittot.Theme7.Back", ScreenOrientation = ScreenOrientation.Portrait)]			
	public class WebViewActivity : AppCompatActivity
	{
		/// <summary>
		/// Created in OnCreate with this activity; OnResume calls its HandleVCardImport on a
		/// background thread when an import is pending.
		/// </summary>
		protected ActivityWebViewClient _webViewClient;
		protected WebView _view;
		/// <summary>
		/// Shown as soon as OnCreate runs and dismissed when there is nothing to load, on back, or
		/// in OnDestroy; ShareContent and the BankID result show it again.
		/// </summary>
		protected ProgressDialog _progress;
		/// <summary>
		/// When true, OnResume loads the application's LocalUrlData HTML and ignores _url.
		/// </summary>
		protected bool _localUrlData;
		protected string _url;
		/// <summary>
		/// Works with _useUrlOnceInResume: the first resume always loads _url, and later resumes
		/// reload it only while _useUrlOnceInResume is false.
		/// </summary>
		protected bool _urlLoaded;
		/// <summary>
		/// Starts true and can be overridden by an extra; OnCreate forces it to false when the
		/// cache directory cannot be opened or created.
		/// </summary>
		protected bool _useCache = true;
		/// <summary>
		/// Controls whether the hardware Back key walks the WebView history in OnKeyDown.
		/// </summary>
		protected bool _useHistory = true;
		protected bool _useUrlOnceInResume;
		protected MyChromeClient _chromeClient;
		protected LinearLayout _webViewContainer;
		protected IMenu _menu;

		protected bool _enableShare;

		public bool PreventCloseFromRunning { set; get; }
		/// <summary>
		/// When set, the next OnResume clears it and returns before loading, so the current page is
		/// not reloaded.
		/// </summary>
		public bool ScanIdentifierInProgress = false;
		public bool AjaxInProgress = false;
		
		/// <summary>
		/// Request code checked in OnActivityResult; when that activity returns, the progress
		/// dialog is shown again.
		/// </summary>
		public const int REQUEST_BANKID_ID = 1;

		protected ShareContentType _shareContentType;
		protected string _shareUri;
		protected string _shareName;

		protected WebViewScriptInterface _scriptInterface;
		/// <summary>
		/// 1024 * 1024 * 10 = 10,485,760 bytes.
		/// </summary>
		protected const long MAX_CACHE_SIZE = 1024 * 1024 * 10;  // 10MB

		protected bool _showTakeBackReport;

		protected string _reportId;

		protected bool _hasContactsPermission = false;
		protected bool _hasStoragePermission = false;
		protected bool _hasAllRequiredPermissions = false;

		/// <summary>
		/// While true, OnResume returns right after the base call, so nothing is loaded during a
		/// permission prompt; it is cleared once the result is handled.
		/// </summary>
		protected bool _requestingPermissions = false;

		/// <summary>
		/// When true, OnResume passes _handleVCardUrl to the web view client instead of loading a
		/// page.
		/// </summary>
		protected bool _handleVCardImport = false;
		protected string _handleVCardUrl = "";

		public bool RequestingPermissions 
		{ 
			set { this._requestingPermissions = value; }
			get { return this._requestingPermissions; }
		}			

		public bool HandleVCardImport
		{
			set { this._handleVCardImport = value; }
			get { return this._handleVCardImport; }
		}

		public string HandleVCardUrl
		{
			set { this._handleVCardUrl = value; }
			get { return this._handleVCardUrl; }
		}

		/// <summary>
		/// Read from an extra that defaults to true and passed to the web view client.
		/// </summary>
		protected bool _reloadUrlOnBlankPageTitle;

		public bool UseCache { get { return _useCache; } }

		public ProgressDialog ProgressDlg 
		{
			get { return _progress; }
			set { _progress = value; }

		}

		/// <summary>
		/// Both flags let GoBack close the activity; _fromFragment also makes the Back key close it
		/// instead of stepping back in history.
		/// </summary>
		public bool _fromFragment = false;
		public bool _fromSplash = false;
		private bool _askedForPermissionsDenied = false;

		/// <summary>
		/// Preference key set to true when a permission was denied and the system gives no
		/// rationale to show.
		/// </summary>
		public const string PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_WVA = "PrefKeyAskedForPermissionDeniedWVA";

		/// <summary>
		/// The same two permissions that InitializePermissions checks.
		/// </summary>
		private string[] _myPermissions = 	new string[] {Android.Manifest.Permission.WriteExternalStorage,
														  Android.Manifest.Permission.WriteContacts};

		public bool HasContactsPermission { get { return this._hasContactsPermission; } }
		public bool HasStoragePermission { get { return this._hasStoragePermission; } }
		public bool HasAllRequiredPermissions { get { return this._hasAllRequiredPermissions; } }

		public bool AskedForPermissionsDenied { set { this._askedForPermissionsDenied = value; }  get { return this._askedForPermissionsDenied; } }
		public string[] MyPermissions { get { return this._myPermissions; } }

		/// <summary>
		/// Reads the current grant state of both permissions; the all-required flag is true only
		/// when both are granted.
		/// </summary>
		private void InitializePermissions()
		{
			Permission writeContactsPermission = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteContacts);
			Permission writeExternalStoragePermission = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage);
	
			this._hasAllRequiredPermissions = writeContactsPermission == Permission.Granted && writeExternalStoragePermission == Permission.Granted;
			this._hasStoragePermission = writeExternalStoragePermission == Permission.Granted;
			this._hasContactsPermission = writeContactsPermission == Permission.Granted;
		}

		public enum ShareContentType
		{
			NONE,
			IMAGE,
			PDF
		}
		
		/// <summary>
		/// Builds the view and state but loads nothing; the URL or data is loaded by OnResume,
		/// which runs after this method.
		/// </summary>
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			PreventCloseFromRunning = false;

			// Installs a VM policy built with no checks enabled, replacing whatever policy was
			// active.
			StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());

			SetContentView(Resource.Layout.LinearLayoutWebView);

			_webViewContainer = FindViewById<LinearLayout>(Resource.Id.container);
			_chromeClient = new MyChromeClient(_webViewContainer, this);

			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			_progress = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progress.SetMessage(StringResourceAccessor.GetString("LOADING"));
			_progress.Indeterminate = true;
			_progress.SetCancelable(true);
			_progress.Show();
			
			_view = new WebView(this);
				
			#pragma warning disable CS0618 // Type or member is obsolete
			_view.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.FillParent, LinearLayout.LayoutParams.FillParent);
			#pragma warning restore CS0618 // Type or member is obsolete

			WebViewSettingsHelper.SetDefaultValuesForWebView(_view);
			// Mixed-content mode is set inside a try, and any exception is ignored so view setup
			// goes on.
			try
			{
				#pragma warning disable CS0618
				_view.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode;
			}
			catch { }
			#pragma warning restore
			
			_view.SetWebChromeClient(_chromeClient);
			_webViewContainer.AddView(_view);
			
			_fromFragment = Intent.GetBooleanExtra("from_fragment", false);
			_fromSplash = Intent.GetBooleanExtra("from_splash", false);

			var title = Intent.GetStringExtra("param_webview_title");
			if(!String.IsNullOrEmpty(title) ) {
				SupportActionBar.TitleFormatted = Helpers.ToSpannableString(title, this.Assets);
			}
			
			_localUrlData = Intent.GetBooleanExtra("expense_preview_data", false);
			
			string url = Intent.GetStringExtra("expense_preview_url");
						
			_url = url;


			#pragma warning disable CS0618 // Type or member is obsolete
			_enableShare = Intent.GetBooleanExtra("param_webview_enable_share", false);
			#pragma warning restore CS0618 // Type or member is obsolete

			_shareUri = Intent.GetStringExtra("param_webview_share_uri");
			// The extra is stored as an int and cast to the enum; it defaults to NONE when absent.
			_shareContentType = (ShareContentType)Intent.GetIntExtra("param_webview_share_content_type", (int)ShareContentType.NONE);
			_shareName = Intent.GetStringExtra("param_webview_share_name");
			
			_useCache = Intent.GetBooleanExtra("param_webview_use_cache", _useCache);
			_useHistory = Intent.GetBooleanExtra("param_webview_use_history", _useHistory);

			_useUrlOnceInResume = Intent.GetBooleanExtra("load_url_once_in_resume", _useUrlOnceInResume);

			_showTakeBackReport = Intent.GetBooleanExtra("param_show_take_back_report", false);

			_reloadUrlOnBlankPageTitle = Intent.GetBooleanExtra("reload_url_on_blank_page_title", true);

			// The report id is read only when unlocking is offered, so the share title reads
			// "SHARE_REPORT" only in that case.
			if (_showTakeBackReport)
				_reportId = Intent.GetStringExtra("param_exense_report_id");

			// Makes sure the cache directory exists and sums the sizes of its top-level files.
			// When the total exceeds MAX_CACHE_SIZE, a background task deletes just the overflow;
			// for example, a size of 12 MB (12,582,912 bytes) asks CleanDir to free at least
			// 2,097,152 bytes.
			if (_useCache)
			{
				try
				{
					Utilities.WriteLine("Trying to open cachedir: " + ApplicationContext.CacheDir.AbsolutePath + "/SparaKvittotCache");
					Java.IO.File cacheDir = new Java.IO.File(ApplicationContext.CacheDir.AbsolutePath + "/SparaKvittotCache");
					Utilities.WriteLine("Cachedir: " + cacheDir?.ToString());
					if (cacheDir != null)
					{
						if (!cacheDir.Exists())
						{

							Utilities.WriteLine("Trying to create cachedirs");
							bool ret = cacheDir.Mkdirs();
							Utilities.WriteLine("Created cachedirs respone: " + ret);
						}
						if (cacheDir.Exists())
						{
							long size = GetDirSize(cacheDir);
							Utilities.WriteLine("Current cachedir size: " + size);
							if (size > MAX_CACHE_SIZE)
							{

								Utilities.WriteLine("Cache size has reached max size {0}", new object[] { size });
								// Cleanup runs off the UI thread and does not hold up creation;
								// its errors are only logged.
								Task.Run(() =>
								{

									Utilities.WriteLine("Trying to clear cachedir");
									try
									{
										CleanDir(cacheDir, size - MAX_CACHE_SIZE);
									}
									catch (Exception ce)
									{
										Utilities.WriteLine("Clear cache dir exception: " + ce.Message);
									}

								});
							}

						}
						else
						{
							// Caching is turned off whenever the directory still does not exist
							// after Mkdirs.
							_useCache = false;
						}
					}
					else
					{
						_useCache = false;
					}
				}
				catch (Exception e)
				{
					Utilities.WriteLine("WebView activity exception: " + e.Message);
					// Any failure while preparing the cache also turns caching off.
					_useCache = false;
				}
			}

			Utilities.WriteLine("WebView activity uses cache: " + _useCache);
			

			
			
			// Cookies are copied only when a URL was given. The matching cookies are copied to an
			// array before Helpers.RemoveCookies clears the WebKit store, and then each one is
			// written back by domain.
			CookieManager.Instance.SetAcceptCookie(true);
			if(!String.IsNullOrEmpty(_url))
			{
				System.Net.CookieCollection cookies = Utilities.CookieContainer.GetCookies(new System.Uri(_url));
				
				System.Net.Cookie[] c = new System.Net.Cookie[cookies.Count];
				cookies.CopyTo(c, 0);
				Helpers.RemoveCookies(this);
				foreach (System.Net.Cookie cookie in c)
				{
					CookieManager.Instance.SetCookie (cookie.Domain, cookie.Name + "=" + cookie.Value);
				}

				try
				{
					// Cookies in the Java default handler are copied too. Any failure here, such
					// as the default handler not being a Java.Net.CookieManager, is only logged.
					Java.Net.CookieManager cookieManager =  (Java.Net.CookieManager)Java.Net.CookieHandler.Default;
					var cookieStore = cookieManager.CookieStore.Cookies;
					foreach (Java.Net.HttpCookie cookie in cookieStore)
					{
						CookieManager.Instance.SetCookie(cookie.Domain, cookie.Name + "=" + cookie.Value);
					}
				}
				catch(Exception e)
				{
					Utilities.WriteLine("Exception: {0}", e.Message);
				}
				Utilities.WriteLine("Cookie in webkit: {0} - {1}", CookieManager.Instance.GetCookie(_url), _url);
			}
						
			// The web view client is attached after the cookies are in place and receives the
			// blank-title reload option.
			_webViewClient = new ActivityWebViewClient(this);
			_webViewClient.ReloadUrlOnBlankPageTitle = _reloadUrlOnBlankPageTitle;
			_view.SetWebViewClient(_webViewClient);
			
			// Exposed to page script as "INTERFACE" and kept in a field so state saving, restoring
			// and CleanUp can reach it.
			_view.AddJavascriptInterface(_scriptInterface = new WebViewScriptInterface(this, this._view), "INTERFACE");
			
			InitializePermissions();//When we enter the WebView we check if we have the relevant permissions
		}

		/// <summary>
		/// Updates each permission flag from its matching result and sets the all-required flag to
		/// false if any result is a denial. For example, if contacts is granted and storage denied,
		/// contacts is true, storage is false and all-required is false.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
			bool res = true;
			
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

			for (int i = 0; i < grantResults.Length; i++)
			{
				if (permissions[i] == Android.Manifest.Permission.WriteContacts)
				{
					this._hasContactsPermission = grantResults[i] == Permission.Granted;
				}
				else if (permissions[i] == Android.Manifest.Permission.WriteExternalStorage)
				{
					this._hasStoragePermission = grantResults[i] == Permission.Granted;
				}

				if (grantResults[i] == Permission.Denied)
				{
					res = false;
				}
			}

			this._hasAllRequiredPermissions = res;

			if (!res)
			{
				// The first denied permission that has a rationale opens a dialog and returns
				// without clearing _requestingPermissions. A CANCEL or DISMISS result asks again
				// with request code 1; any other result clears the flag.
				for (int i = 0; i < permissions.Length; i++)
				{
					if (grantResults[i] == Permission.Denied && this.ShouldShowRequestPermissionRationale(permissions[i]))
					{						
						new DialogHelper(
							SupportFragmentManager,
							this
						).AskForConfirmation(StringResourceAccessor.GetString("PERMISSIONS_REQUIRED"),
						   StringResourceAccessor.GetString("PERMISSIONS_REQUIRED_TEXT_STORAGE_AND_CAMERA"),
						   StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("PREVIOUS"),

							(DialogHelper.AskResult result) =>
							{									

								if (result.Result == DialogHelper.DialogResult.CANCEL ||
								   result.Result == DialogHelper.DialogResult.DISMISS)
								{										
									this.RequestPermissions(permissions, 1);

								}
								else
								{
									this._requestingPermissions = false;
								}
							});
						return;
					}
				}

				// Reached only when no denied permission has a rationale, for example after the
				// user chose not to be asked again.
				ApplicationPreferencesFactory.Preferences(this).PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_WVA, true).Apply();
			}
			
			this._requestingPermissions = false;
		}

		/// <summary>
		/// Sums only the files directly in the directory; subdirectories and their contents are not
		/// counted.
		/// </summary>
		private long GetDirSize(Java.IO.File dir) 
		{
			long size = 0;
			foreach (Java.IO.File file in dir.ListFiles())
			{
				if (file.IsFile)
				{
					size += file.Length();
				}
			}
			return size;
		}

		/// <summary>
		/// Deletes files in the order FileComparer gives until the freed total reaches the target,
		/// and removes each file's URL cache entry by its name. The limit is checked after every
		/// entry, so a directory entry can also end the loop. The method is static so the
		/// background task can call it.
		/// </summary>
		private static void CleanDir(Java.IO.File dir, long bytes) 
		{

			long bytesDeleted = 0;
			Java.IO.File[] files = dir.ListFiles();

			Array.Sort(files, new FileComparer());
			
			foreach (Java.IO.File file in files)
			{
				if (file.IsFile)
				{
					bytesDeleted += file.Length();
					file.Delete();
					Application.TheApplication.RemoveURLCacheEntry(file.Name);
				}

				if (bytesDeleted >= bytes)
				{
					break;
				}
			}
		}
		
		/// <summary>
		/// Inflates the menu only when sharing or unlocking is enabled, then hides whichever of the
		/// two items is not enabled.
		/// </summary>
		public override bool OnCreateOptionsMenu( IMenu menu ) 
		{
			if (_enableShare || _showTakeBackReport)
			{
				_menu = menu;
				new MenuInflater(this).Inflate(Resource.Menu.Menu_Share_And_Reject,menu);
				#pragma warning disable CS0618 // Type or member is obsolete
				IMenuItem item = _menu.FindItem(Resource.Id.Share);
				#pragma warning restore CS0618 // Type or member is obsolete
				if (_enableShare)
				{
					if (!String.IsNullOrEmpty(_reportId))
						item.SetTitle(StringResourceAccessor.GetString("SHARE_REPORT"));
					else
						item.SetTitle(StringResourceAccessor.GetString("SHARE"));
				}
				else
					item.SetVisible(false);

				#pragma warning disable CS0618 // Type or member is obsolete
				item = _menu.FindItem(Resource.Id.TakeBack);
				#pragma warning restore CS0618 // Type or member is obsolete
				if (_showTakeBackReport)
					item.SetTitle(StringResourceAccessor.GetString("UNLOCK_REPORT"));
				else
					item.SetVisible(false);
			}
			return base.OnCreateOptionsMenu(menu);
		}
		
		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			#pragma warning disable CS0618 // Type or member is obsolete
			switch (item.ItemId) {
			#pragma warning restore CS0618 // Type or member is obsolete
				// Home behaves like Back, so it returns the same result intent.
				case global::Android.Resource.Id.Home:
					OnBackPressed();
					return true;
				#pragma warning disable CS0618 // Type or member is obsolete
				case Resource.Id.Share:
				#pragma warning restore CS0618 // Type or member is obsolete
					ShareContent ();
					return true;
				#pragma warning disable CS0618 // Type or member is obsolete
				case Resource.Id.TakeBack:
				#pragma warning restore CS0618 // Type or member is obsolete
					// Only opens a confirmation dialog and then falls through to the base handler.
					TakeBackReport ();
					break;
			}
			
			return base.OnOptionsItemSelected (item);
		}
		
		/// <summary>
		/// Stops cookie syncing and pauses the WebView; OnResume starts both again.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
#pragma warning disable CS0618 // Type or member is obsolete
			CookieSyncManager.Instance.StopSync();
#pragma warning restore CS0618 // Type or member is obsolete
			_view.OnPause();		
			
		}
		
		/// <summary>
		/// The WebView is removed from its container before Destroy, and the progress dialog is
		/// dismissed and disposed before the base call.
		/// </summary>
		protected override void OnDestroy ()
		{
			_view.Visibility = ViewStates.Gone;
			_webViewContainer.RemoveAllViews();

			_view.Destroy();
						
			_progress.Dismiss();
			_progress.Dispose();
			
			base.OnDestroy ();
		}
		
		/// <summary>
		/// Order matters: a pending permission request stops everything, a pending vCard import
		/// replaces loading, and a scan-in-progress flag skips a single load.
		/// </summary>
		protected override void OnResume ()
		{
			Utilities.WriteLine("OnResume called");

			base.OnResume ();

			if (_requestingPermissions)			
				return;			

			if (_handleVCardImport)
			{
				Task.Run(() =>
				{
					_webViewClient.HandleVCardImport(_handleVCardUrl);
				});
			}
			else
			{
#pragma warning disable CS0618 // Type or member is obsolete
				CookieSyncManager.Instance.StartSync();
#pragma warning restore CS0618 // Type or member is obsolete

#pragma warning disable CS0618 // Type or member is obsolete
				CookieSyncManager.Instance.Sync();
#pragma warning restore CS0618 // Type or member is obsolete
				_view.OnResume();

				if (ScanIdentifierInProgress)
				{
					ScanIdentifierInProgress = false;
					return;
				}

				if (_localUrlData)
				{
					// The base API URL serves as the base so that relative links in the local HTML
					// resolve against it.
					_view.LoadDataWithBaseURL(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL, Application.TheApplication.LocalUrlData, "text/html", "utf-8", null);
				}
				else if (_url != null && _url.Length > 0)
				{
					// Evaluates to true when the URL has never loaded or reloading on every resume
					// is allowed.
					if (!_urlLoaded || (_urlLoaded && !_useUrlOnceInResume))
					{
						_urlLoaded = true;
						Utilities.WriteLine("LoadUrl: {0}", _url);
						// The view is passed by ref to the helper along with its authentication
						// options.
						WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _view, _url, WebViewLoadUrlHelper.authenticationAction.ADD_AUTH, WebViewLoadUrlHelper.authenticationAction.LEAVE_AS_IS, true);

					}
				}
				else
				{
					// With neither local data nor a URL there is nothing to show, so the dialog is
					// dismissed and the activity closes.
					_progress.Dismiss();
					Utilities.WriteLine("WebView activity, no url or data was specified");
					this.Finish();
				}
			}
		}

		/// <summary>
		/// Closes the activity only when it was opened from a fragment or the splash; otherwise it
		/// does nothing.
		/// </summary>
		public void GoBack()
		{
			if (this._fromFragment || this._fromSplash)
			{
				this.OnBackPressed();
			}
		}

		/// <summary>
		/// Back steps through WebView history only when history is enabled and the view can go
		/// back; from a fragment it closes the activity instead. Every other case goes to the base
		/// handler.
		/// </summary>
		public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (_useHistory)
			{
				if (keyCode == Keycode.Back && _view.CanGoBack())
				{
					if (_fromFragment)
					{
						OnBackPressed();
						return true;
					}

					_view.GoBack();
					return true;
				}
			}
			
			return base.OnKeyDown(keyCode,e);
		}
		
		/// <summary>
		/// Returns an OK result with "from_webview" set to true and the splash flag, and saves the
		/// URL cache on a background thread. SetResult is called before Finish so the caller
		/// receives the intent.
		/// </summary>
		public override void OnBackPressed ()
		{
			if(_progress != null)
			{
				if(_progress.IsShowing)
				{
					_progress.Dismiss();
				}
			}
			

			Intent intent = new Intent ();
			intent.PutExtra ("from_webview", true);
			intent.PutExtra ("from_splash", this._fromSplash);

			Task.Run(() =>
			{
				Application.TheApplication.SaveURLCache();
			});

			SetResult (Result.Ok, intent);
			Finish ();
			
			base.OnBackPressed ();
		}
	
		/// <summary>
		/// The script interface saves and restores its own state alongside the activity's.
		/// </summary>
		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			_scriptInterface.OnSaveInstanceState(outState);
		}
		protected override void OnRestoreInstanceState(Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState(savedInstanceState);
			_scriptInterface.OnRestoreInstanceState(savedInstanceState);
		}

		/// <summary>
		/// Turns _shareUri into a local content Uri named after _shareName, or "attachment" when
		/// empty, and offers it through a send chooser. The MIME type is image/jpeg only for IMAGE;
		/// NONE and PDF both use application/pdf.
		/// </summary>
		protected async void ShareContent()
		{
			Android.Net.Uri shareUri = null;

			_progress.Show();

			shareUri = await Utilities.GetImageAsync<Android.Net.Uri>(_shareUri, false, new LocalContentUriConverter(String.IsNullOrEmpty(_shareName) ?
				                                                                                                 "attachment" : _shareName));
						
			_progress.Dismiss();
			
			Intent shareIntent = new Intent();
			shareIntent.SetAction(Intent.ActionSend);
			shareIntent.PutExtra(Intent.ExtraStream, shareUri);
			if(_shareContentType == ShareContentType.IMAGE)
			{
				shareIntent.SetType("image/jpeg");    
			}
			else
			{
				shareIntent.SetType("application/pdf");
			}
			
			StartActivity(Intent.CreateChooser(shareIntent, StringResourceAccessor.GetString("COMPLETE_ACTION_USING")));
		}
		

		/// <summary>
		/// After the user confirms with OK and a network connection exists, sets the report found
		/// by _reportId back to NORMAL status. On success it returns PARAM_EXPENSEREPORT_CHANGED
		/// and closes; on failure it shows the response message. A report that is not found does
		/// nothing.
		/// </summary>
		protected async void TakeBackReport()
		{
			new DialogHelper(
				SupportFragmentManager,
				this
			).AskForConfirmation(StringResourceAccessor.GetString("WARNING"),
			                     StringResourceAccessor.GetString("UNLOCK_REPORT") + "?",
				                 StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"),
			                     async (DialogHelper.AskResult result) =>
			                     {
			                     if (result.Result == DialogHelper.DialogResult.OK)
			                     {

					                     if (!Helpers.HasNetworkConnection(this))
					                     {
						                     Toast.MakeText(this, StringResourceAccessor.GetString("NETWORK_ERROR"), ToastLength.Long).Show();
						                     return;
					                     }

					                     ExpenseReport expenseReport = CoreFacade.Instance.GetExpenseReport(_reportId);
					                     if (expenseReport != null)
					                     {
						                     IExpenseResponse ieR = await CoreFacade.Instance.ChangeExpenseReportStatus(expenseReport, StatusType.NORMAL);

						                     if (ieR.Success)
						                     {
							                     Intent intent = new Intent();
							                     intent.PutExtra(Constants.PARAM_EXPENSEREPORT_CHANGED, true);
							                     SetResult(Result.Ok, intent);
							                     Finish();
						                     }
						                     else
							                     new Helpers.Alert(ieR.Message, ieR.Description, this, null);
					                     }
				                     }
			                     });

		}
		
		/// <summary>
		/// Request code 100 leads to the script interface's CleanUp; a BankID return shows the
		/// progress dialog again on the UI thread, but only while the dialog still has a native
		/// handle.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			
			if (requestCode == 100)
			{
				_scriptInterface.CleanUp();
			}
			else if (requestCode == REQUEST_BANKID_ID)
			{
				Helpers.SafeRunOnUiThread(this, () =>
				{
					if (ProgressDlg != null && ProgressDlg.Handle != IntPtr.Zero)
					{
						ProgressDlg.Show();
					}
				});
			}
		}
	}
}

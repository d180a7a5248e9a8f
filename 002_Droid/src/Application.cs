/*
 * Keeps process-wide state for the Android app in one Application subclass, which Android creates
 * once per process and which the constructor publishes through the static TheApplication. Screens
 * hand objects to each other through its properties (receipt, store, report, saved fragment, saved
 * feed items) rather than through intents. It also caches organization feeds, saved organizations,
 * bitmaps and a URL cache that is kept as JSON in preferences. OnCreate hooks exception reporting,
 * restores the URL cache, runs the version-keyed clears, prepares the standard images, seeds the
 * activity status table and then registers for lifecycle callbacks, which keep that table current
 * for the IsActivity* queries. An unauthorized-access event from Utilities logs the user out and
 * opens the login screen once, until the flag is reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Gms.Analytics;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.Runtime;
using Android.Util;
using Newtonsoft.Json;
using Android.OS;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.droid.dialogs;
using Java.Net;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	///   Used as a bucket of state for the Android platform target part.
	/// </summary>
	[Application(Debuggable = false)]
	public class Application : Android.App.Application, Android.App.Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// Marker argument types that carry no data; each NotifyNew*Notification method passes one
		/// of them to its own event, so handlers learn the kind of notification only from which
		/// event fired.
		/// </summary>
		public class NewOfferEventArgs : EventArgs
		{

		}

		public class NewMessageEventArgs : EventArgs
		{

		}

		public class NewReceiptEventArgs : EventArgs
		{

		}

		public class NewExpenseEventArgs : EventArgs
		{

		}

		/// <summary>
		/// String keys for intent extras, preferences and broadcast actions, plus integer request
		/// codes and sizes shared across activities and dialogs. A sender and a receiver must use
		/// the same constant, and two constants with equal strings address the same extra slot.
		/// </summary>
		public class Constants
		{
			// Shared Preferences name and keys
			public const string SHARED_PREFS_DB = "SparaKvittot.db";

			// MainActivity intent parameters
			public const string QUIT_APP = "quit";
			public const string LOGOUT = "logout";

			public const string LOGGED_IN_KEY = "loggedIn";
			public const string LAST_USED_PAYMENT_TYPE = "lastUsedPaymentType"; // use this when no paymentte cannot be found
			public const string USE_OLD_PHOTO_ACTIVITY = "UseOldPhotoActivity";
			public const string SHOW_CAMERA_ON_NEW_EXPENSE = "ShowCameraOnNewExpense";

			// MainActivity paramter to hold if this is an active new expense or not.
			public const string PARAM_NEW_EXPENSE = "param_new_expense";
			// MainActivity param to set expense id when was saved from notification click:
			public const string PARAM_EXPENSE_ID_FROM_NOTIFICATION = "param_expense_id_from_notification";

			// MainActivity param to set receipt id when was saved from notification click:
			public const string PARAM_RECEIPT_ID_FROM_NOTIFICATION = "param_receipt_id_from_notification";
			//MainActivity param to set offer id when was saved frommessage click:
			public const string PARAM_OFFER_ID_FROM_NOTIFICATION = "param_offer_id_from_notification";
			//MainActivity param to set message id when was saved frommessage click:
			public const string PARAM_MESSAGE_ID_FROM_NOTIFICATION = "param_offer_id_from_notification";

			//MainActivity param to set generic notification type when was saved from notification click:
			public const string PARAM_NOTIFICATION_TYPE = "param_notification_type";
			public const string PARAM_NOTIFICATION_SUB_TYPE = "param_notification_sub_type";
			public const string PARAM_NOTIFICATION_SHOW_TODOS = "param_notification_show_todos";

			public const string PARAM_NOTIFICATION_TARGET_TYPE = "param_notification_targettype";
			public const string PARAM_NOTIFICATION_TARGET_SUBTYPE = "param_notification_targetsubtype";
			public const string PARAM_NOTIFICATION_TARGET_OBJECTIDS = "param_notification_targetobjectids";
			public const string PARAM_NOTIFICATION_MESSAGE = "param_notification_message";

			// Dialog parameters
			public const string PARAM_AMOUNT = "param_amount";
			public const string PARAM_COMMENT = "param_comment";
			public const string PARAM_DESCRIPTION = "param_description";
			public const string PARAM_EXPENSE_CAPTURE = "expense_capture";
			public const string PARAM_EXPENSE_TIMEOUT = "expense_timeout";
			public const string PARAM_EXPENSE_RECORD_ID = "param_expense_record_id";
			public const string PARAM_EXPENSE_RECORD_CHANGED = "param_expenserecord_changed";
			//ReceiptDlg param in, the picture is sent to the attachment box 
			public const string PARAM_EXPENSE_REFUND = "expense_refund";
			public const string PARAM_EXPENSE_REPORT_SENT = "param_expensereport_sent";
			public const string PARAM_EXPENSE_REPORT_ID = "param_exense_report_id";
			public const string PARAM_EXPENSE_REPORT_NAME = "param_exense_report_name";
			public const string PARAM_EXPENSE_REPORT_RECIEPIENTS = "param_exense_report_reciepients";
			public const string PARAM_EXPENSE_REPORT_CHANGED = "param_expensereport_changed";
			public const string PARAM_EXPENSE_PREVIEW_HTML = "expense_preview_html";
			public const string PHOTO_FILE_PATH = "photo_file_path";
			public const string PARAM_FILTER_STD_CATEGORIES = "param_filter_std_categories";
			public const string PARAM_LABEL = "param_label";
			public const string PARAM_LABEL2 = "param_label2";
			public const string PARAM_OBJECT_CHANGED = "param_object_changed";
			public const string PARAM_OLD_RECEIPT_CONTAINER_TYPE = "old_receipt_container_type";
			public const string PARAM_OCR_ANALYZE = "param_ocr_analyze";
			public const string PARAM_OCR_CREATE_NEW_RECEIPT = "param_ocr_create_new_receipt";
			public const string PARAM_OCR_MIME_TYPE = "param_ocr_mime_type";
			public const string PARAM_OCR_RESPONSE_ID = "param_ocr_response_id";
			public const string PARAM_ORGANIZATION_ID = "param_organization_id";
			public const string PARAM_PURCHASE_DATE = "param_purchase_date";
			public const string PARAM_QUERY_DEFAULT = "param_query_default";
			public const string PARAM_READONLY = "param_readonly";
			public const string PARAM_RECEIPT_ID = "param_receipt_id";
			public const string PARAM_RECEIPT_NEW = "param_receipt_new";
			public const string PARAM_RECEIPT_CHANGED = "param_receipt_changed";
			public const string PARAM_RECEIPT_DELETED = "param_receipt_deleted";
			public const string PARAM_RETURN_CATEGORY = "param_return_category";
			public const string PARAM_SUGGESTED_CATEGORIES = "param_suggested_categories";
			public const string PARAM_TITLE = "param_title";
			public const string PARAM_TRANSACTION_ID = "param_transaction_id";
			public const string PARAM_TEST_RUN = "testrun";
			public const string PARAM_TEST_RUN_ID = "testrun_id";
			public const string PARAM_VALUE = "param_value";
			public const string PARAM_VALUE2 = "param_value2";
			public const string PARAM_VERIFICATION_NUMBER = "param_verification_number";
			public const string PARAM_VERIFICATION_TYPE = "param_verification_type";
			public const string PARAM_WEBVIEW_ENABLE_SHARE = "param_webview_enable_share";
			public const string PARAM_WEBVIEW_LOADURL_ONCE_IN_RESUME = "load_url_once_in_resume";
			public const string PARAM_WEBVIEW_LOCAL_URL = "expense_preview_url";
			public const string PARAM_WEBVIEW_SHARE_CONTENT_TYPE = "param_webview_share_content_type";
			public const string PARAM_WEBVIEW_SHARE_NAME = "param_webview_share_name";
			public const string PARAM_WEBVIEW_SHARE_URI = "param_webview_share_uri";
			public const string PARAM_WEBVIEW_TITLE = "param_webview_title";
			/// <summary>
			/// Shares its string with PARAM_WEBVIEW_LOCAL_URL, and handleUnauthorizedAccess writes
			/// that same literal, so all three read and write one intent extra.
			/// </summary>
			public const string PARAM_WEBVIEW_URL = "expense_preview_url";
			public const string PARAM_WEBVIEW_USE_CACHE = "param_webview_use_cache";
			public const string PARAM_WEBVIEW_USE_HISTORY = "param_webview_use_history";
			public const string PARAM_USE_WEBVIEW_LOCAL_URL_DATA = "expense_preview_data";
			public const string PARAM_WEBVIEW_RELOAD_URL_ON_BLANK_PAGE_TITLE = "reload_url_on_blank_page_title";
			public const string PARAM_RELOAD_EXPENSEID_AFTER_DOWNLOAD = "param_reload_expenseid_after_download";
			public const string PARAM_RELOAD_REPORTID_AFTER_DOWNLOAD = "param_reload_reportid_after_download";
			public const string PARAM_SELECTED_EXPENSES = "selected_expenses";
			public const string PARAM_SELECTED_ITEM = "param_selected_item";
			public const string PARAM_SELECTED_OBJECTS = "selected_objects";
			public const string PARAM_SELECTED_STORE = "param_selected_store";
			public const string PARAM_SHOW_CAMERA = "show_camera";
			public const string PARAM_SHOW_PAID_EXPENSES = "param_show_paid_expenses";
			public const string PARAM_SHOW_TAKE_BACK_REPORT = "param_show_take_back_report";
			public const string PARAM_STORE_CITY = "param_store_city";
			public const string PARAM_STORE_CREATE_NEW = "param_store_create_new";
			public const string PARAM_STORE_ID = "param_storeid";
			public const string PARAM_STORE_NAME = "param_storename";
			public const string PARAM_STORE_PARCELABLE = "param_store_parcelable";
			public const string PARAM_STORE_PHONE = "param_store_phone";
			public const string PARAM_STORE_POSTAL_CODE = "param_store_postal_code";
			public const string PARAM_STORE_STANDALONE = "param_store_standalone";
			public const string PARAM_STORE_STREET = "param_store_street";
			public const string PARAM_STORE_VAT = "param_store_vat";
			public const string PARAM_STORE_URL = "param_store_url";
			public const string PARAM_SUBSISTENCE_ALLOWANCE_CHANGED = "param_subsistence_allowance_changed";
			public const string PARAM_TAKE_LONG_PHOTO = "param_long_photo";
			public const string PARAM_TAKE_PROFILE_PICTURE = "param_front_camera";
			public const string PARAM_TAX_AMOUNT = "param_tax_amount";
			public const string PARAM_TAX_ACCOUNT_NUMBER_SELECTED = "param_tax_account_number_selected";
			public const string PARAM_TAGS_VALUE = "param_tags_value";
			public const string PARAM_TAGLIST_CONTEXT = "param_taglist_context";
			public const string PARAM_ACCOUNT_NUMBER_SELECTED = "param_account_number_selected";
			public const string PARAM_ACCOUNT_ID = "param_account_id";
			public const string PARAM_CATEGORY_ID = "param_category_id";
			public const string PARAM_CHOICE_ITEMS = "param_choice_items";
			public const string PARAM_CONTENT_ID = "param_content_id";
			public const string PARAM_DISABLE_EXPENSEREPORT_CHANGE = "param_disable_expensereport_change";
			public const string PARAM_DISABLE_ORGANIZATION_CHANGE = "param_disable_organization_change";
			public const string PARAM_DO_SAVE_STORE_EDIT = "param_do_save_store_edit";
			public const string PARAM_ENABLE_STORE_EDIT = "param_enable_store_edit";
			public const string PARAM_ENABLE_EDITING_TAGS = "param_enable_editing_tags";
			public const string PARAM_FRAGMENT_ID = "param_fragment_id";
			public const string PARAM_STAY_READONLY = "param_stay_readonly";
			public const string PARAM_NEW_PASS_REQUIRED = "new_pass_required";
			public const string PARAM_NEW_PASS_REQUIRED_USERNAME = "new_pass_required_username";
			public const string PARAM_FROM_FUEL_BENEFITS = "from_fuel_benefits";
			public const string PARAM_FUEL_BENEFITS_ID = "fuel_benefits_id";
			public const string PARAM_MILEAGE_LOCATION_START = "param_mileage_location_start";
			public const string PARAM_MILEAGE_LOCATION_END = "param_mileage_location_end";
			public const string PARAM_MILEAGE_LOCATION_WAYPOINTS = "param_mileage_location_waypoints";
			public const string PARAM_MILEAGE_LOCATION_ROUNDTRIP = "param_mileage_location_roundtrip";
			public const string PARAM_FROM_WEBVIEW = "from_webview";

			public const string PARAM_FROM_FRAGMENT = "from_fragment";
			public const string PARAM_FROM_SPLASH = "from_splash";

			// intent action
			public const string SIGNAL_FRAGMENT_CHANGE = "param_fragment_change";
			public const string SIGNAL_PERSON_CHANGED = "signal_person_changed";
			public const string SIGNAL_PROFILE_PIC_CHANGED = "signal_profile_pic_changed";
			public const string SIGNAL_PROFILE_BG_PIC_CHANGED = "signal_profile_bg_pic_changed";
			// Activity request codes:
			public const int REQUEST_SELECT_STORE = 1;
			/// <summary>
			/// Request codes run from 1 to 42 with no repeats; a result handler can only tell
			/// requests apart by this number, so a new code needs a value not already used in this
			/// list.
			/// </summary>
			public const int REQUEST_SHOW_RECEIPT = 2;
			public const int REQUEST_SHOW_STORE = 3;
			public const int REQUEST_NEW_STORE = 4;
			public const int REQUEST_TAKE_PROFILE_PHOTO = 5;
			public const int REQUEST_SELECT_IMAGE = 6;
			public const int REQUEST_MY_EXPENSES = 7;
			public const int REQUEST_PICK_EMAIL = 8;
			/// <summary>
			/// Constant for requesting activity to present a fragment to create an expense report.
			/// </summary>
			public const int REQUEST_CREATE_REPORT = 9;
			/// <summary>
			/// Constant for requesting camera activity to return thumbnail of photo into view.
			/// </summary>
			public const int REQUEST_TAKE_ATTACHMENT_PHOTO = 10;
			public const int REQUEST_SELECT_ATTACHMENT_IMAGE = 11;
			public const int REQUEST_SHOW_OFFER = 12;
			public const int REQUEST_SHOW_NOTIFICATION = 13;
			/// <summary>
			/// Constant for requesting tags selection page to be presented.
			/// </summary>
			public const int REQUEST_SELECT_TAGS = 14;
			public const int REQUEST_TAKE_BG_PHOTO = 15;
			public const int REQUEST_SELECT_IMAGE_BG = 16;
			public const int REQUEST_SHOW_ACCOUNT = 17;
			public const int REQUEST_SHOW_RECEIPTCODE = 18;
			public const int REQUEST_SHOW_FEEDITEM_WEB = 19;
			public const int REQUEST_SEARCH_STORE = 20;
			public const int REQUEST_ENABLE_LOCATION_SERVICES = 21;
			public const int REQUEST_CHANGE_EMAIL = 22;
			public const int REQUEST_SCAN_OCR = 23;
			public const int REQUEST_SHOW_STAMP_CARD = 24;
			public const int REQUEST_ADD_EXPENSE = 25;
			public const int REQUEST_SHOW_MILEAGE = 26;
			public const int REQUEST_SHOW_ONGOING_REPORT = 27;
			public const int REQUEST_SHOW_EXPENSE_REPORT = 28;
			public const int REQUEST_SHOW_TRAVEL_DEDUCTIONS = 29;
			public const int REQUEST_SHOW_SUBSISTENCE_ALLOWANCE = 30;
			public const int REQUEST_SHOW_FLEETMANAGEMENT_TRIPS = 31;
			public const int REQUEST_CONNECT_TRANS_TO_EXPENSE = 32;
			public const int REQUEST_CREATE_EXPENSE_FROM_TRANS = 33;
			public const int REQUEST_TAKE_RECEIPT_PHOTO = 34;
			public const int REQUEST_PERMISSION_SETTING = 35;
			public const int REQUEST_SELECT_RECEIPT = 36;
			public const int REQUEST_PREVIEW_REPORT = 37;
			public const int REQUEST_SELECT_CATEGORY = 38;
			public const int REQUEST_SELECT_EXPENSE = 39;
			public const int REQUEST_SHOW_FUEL_BENEFITS = 40;
			public const int REQUEST_SHOW_ORG_OVERVIEW = 41;
			public const int REQUEST_TODO_LINK_ACTIVATED = 42;

			/// <summary>
			/// Constant for padding percent in the main activity slide menu header view.
			/// </summary>
			public const float MENU_HDR_PADDING_LEFT = 0.045f;

			/// <summary>
			/// Constant for padding percent in the main activity slide menu item headers in calling fragment.
			/// </summary>
			public const float MENU_PADDING_LEFT = 0.05f;
			/// <summary>
			/// Size in DP for the presentation of an organization icon picture when showing muliple organizations (e.g. from OrganizationFragment).
			/// </summary>
			public const int ORGANIZATION_ICON_SIZE_SMALL = 30;
			/// <summary>
			/// Size in DP for the presentation of an organization icon picture when showing for one organization (e.g. from MainActivity).
			/// </summary>
			public const int ORGANIZATION_ICON_SIZE_MEDIUM = 60;
			/// <summary>
			/// Size in DP for for the presentation of a store icon picture.
			/// </summary>
			public const int STORE_ICON_SIZE = 70;
			/// <summary>
			/// Size in DP for the presentation of an attachment icon picture.
			/// </summary>
			public const int ATTACHMENT_ICON_SIZE_SMALL = 50;
			/// <summary>
			/// Size in "MAX(Width, Height) + DP to be compensated for" for the presentation of a receipt thumbnail picture. 
			/// The DP value is the size in dp that the icon will be resized by during UI layout step and so we need
			/// to compensate for that in the scaling performed.(The scale performed is thus picture.MAX(Width, Height) - 2 * ReceiptPictureDpMargins)
			/// </summary>
			public const int RECEIPT_THUMBNAIL_MARGINS_SIZE = 60;
			public const int FEEDITEM_ICON_SIZE_MEDIUM = 45;
			/// <summary>
			/// The NOTIFICATION_*_REQ and NOTIFICATION_*_ID constants form two parallel series
			/// numbered 1 to 5, with one value for each notification kind in each series.
			/// </summary>
			public const int NOTIFICATION_SHOW_RECEIPT_REQ = 1;
			public const int NOTIFICATION_SHOW_OFFER_REQ = 2;
			public const int NOTIFICATION_SHOW_MESSAGE_REQ = 3;
			public const int NOTIFICATION_SHOW_EXPENSE_REQ = 4;
			public const int NOTIFICATION_FORGEROUND_SERVICE_REQ = 5;
			public const int NOTIFICATION_SHOW_RECEIPT_ID = 1;
			public const int NOTIFICATION_SHOW_OFFER_ID = 2;
			public const int NOTIFICATION_SHOW_MESSAGE_ID = 3;
			public const int NOTIFICATION_SHOW_EXPENSE_ID = 4;
			public const int NOTIFICATION_FOREGROUND_SERVICE_ID = 5;

			// Used with shared preferences
			public const string SHAREDPREFERENCES_NAME = "TorrolixExpensePreferences";
			public const string SHAREDPREFERENCES_KEY_GCM_DEVICE_REGISTRATION_ID = "shared_gcm_dev_id";

			public const int RESULT_OUT_OF_MEMORY = 100;
		}

		protected bool _hasSignalled = false;
		protected int _currentReceiptCount = 0;

		protected int _currentMessageCount = 0;

		protected int _currentOfferCount = 0;

		// all receipts from user saved on this device
		protected IList<core.BL.Receipt> _saved_receipts;

		// all locked receipt positions
		protected HashSet<int> _locked_receipts;

		// all selected receipt positions
		protected HashSet<Java.Lang.Integer> _selected_positions;

		// CORE BL STATE
		// Read only or not
		protected bool _isReadOnly = true;

		protected bool _readonly = false;

		// True if unauthorized callback event has been called.
		protected bool _gotUnAuthenticationEvent = false;

		/// <summary>
		/// Reading it reports whether handleUnauthorizedAccess has already acted. Assigning any
		/// value, true or false, clears the flag, so the next unauthorized event logs out and opens
		/// the login screen again.
		/// </summary>
		public bool GotUnAuthenticationEvent
		{
			get
			{
				return _gotUnAuthenticationEvent;
			}

			set
			{
				_gotUnAuthenticationEvent = false;
			}
		}

		// Android application name for display in UI.
		protected string _appName;

		/// <summary>
		/// Objects handed between screens: one screen assigns them through the matching property
		/// and the next one reads them. Nothing in this class copies or clears them, so each value
		/// stays until it is overwritten.
		/// </summary>
		protected core.BL.Organization _currentOrganization;

		protected core.BL.Receipt _receiptToChange;

		protected core.BL.Store _storeToChange;

		protected core.BL.Receipt _receipt;

		protected core.BL.Store _store;

		protected ExpenseReport _expenseReport;

		protected ExpenseReport _expenseReportSaved;

		protected List<FleetManagementTrip> _fleetManagementTrips;

		protected Android.Support.V4.App.Fragment _savedFragment;

		protected IList<PageAdapter> _savedFeedsPageAdapter;

		protected HashSet<Java.Lang.Integer> _savedSelectedExpenses;

		protected Person _savedPerson;

		protected ViewTag _savedViewTag;

		public string AppName { get { return _appName; } }

		// -------------

		protected object _stateLocker = new object();

		/// <summary>
		/// Maps a caller-chosen key to a feed item list for SaveFeedItems and GetFeedItems; an
		/// entry lives only until the first GetFeedItems call for its key.
		/// </summary>
		protected Hashtable _savedFeedItems = new Hashtable();

		protected object _bmpCacheLocker = new object();
		/// <summary>
		/// Serializes handleUnauthorizedAccess so that concurrent unauthorized callbacks check and
		/// set _gotUnAuthenticationEvent one at a time.
		/// </summary>
		protected object _handleUnauthorizedAccessLocker = new object();

		#region dataMembers

		// Flag to signal that app updated
		public event EventHandler UpdateDone = delegate { };

		/// <summary>
		/// Both tables are keyed by organization id and store values as object, so readers cast
		/// back with as and get null on a type mismatch.
		/// </summary>
		protected Hashtable _orgFeeds = new Hashtable();
		protected Hashtable _orgsSaved = new Hashtable();

		// Bitmap to preview recipts on the receipt box from.
		protected Bitmap _receiptPreview = null;

		protected DialogBase.OnResultListener _savedDialogListener;

		/// <summary>
		/// Flags that a screen sets when it parks state here across a restart and reads to decide
		/// whether to restore it; nothing in this class sets or clears them.
		/// </summary>
		protected bool _hasSavedStateForReceiptBox = false;
		protected bool _hasSavedStateForReceiptOverview = false;
		protected bool _hasSavedStateForAccountView = false;
		protected bool _hasSavedStateForExpenseListView = false;
		protected bool _hasSavedStateForFeedsFragment = false;
		protected bool _hasSavedStateForOrganizationFragment = false;
		protected bool _hasSavedStateForTransferReceiptDataDlg = false;
		protected bool _hasSavedStateForExpenseReportView = false;
		protected bool _hasSavedStateForFragmentChangeActivity = false;
		protected bool _hasSavedStateForReceiptCodeDlg = false;
		protected bool _hasSavedStateForOcrHelpDlg = false;

		public bool HasSavedStateForReceiptBox
		{
			get { return _hasSavedStateForReceiptBox; }
			set { _hasSavedStateForReceiptBox = value; }
		}

		public bool HasSavedStateForReceiptOverview
		{
			get { return _hasSavedStateForReceiptOverview; }
			set { _hasSavedStateForReceiptOverview = value; }
		}

		public bool HasSavedStateForAccountView
		{
			get { return _hasSavedStateForAccountView; }
			set { _hasSavedStateForAccountView = value; }
		}

		public bool HasSavedStateForExpenseListView
		{
			get { return _hasSavedStateForExpenseListView; }
			set { _hasSavedStateForExpenseListView = value; }
		}

		public bool HasSavedStateForFeedsFragment
		{
			get { return _hasSavedStateForFeedsFragment; }
			set { _hasSavedStateForFeedsFragment = value; }
		}

		public bool HasSavedStateForOrganizationFragment
		{
			get { return _hasSavedStateForOrganizationFragment; }
			set { _hasSavedStateForOrganizationFragment = value; }
		}

		public bool HasSavedStateForTransferReceiptDataDlg
		{
			get { return _hasSavedStateForTransferReceiptDataDlg; }
			set { _hasSavedStateForTransferReceiptDataDlg = value; }
		}

		public bool HasSavedStateForExpenseReportView
		{
			get { return _hasSavedStateForExpenseReportView; }
			set { _hasSavedStateForExpenseReportView = value; }
		}

		public bool HasSavedStateForFragmentChangeActivity
		{
			get { return _hasSavedStateForFragmentChangeActivity; }
			set { _hasSavedStateForFragmentChangeActivity = value; }
		}

		public bool HasSavedStateForReceiptCodeDlg
		{
			get { return _hasSavedStateForReceiptCodeDlg; }
			set { _hasSavedStateForReceiptCodeDlg = value; }
		}

		public bool HasSavedStateForOcrHelpDlg
		{
			get { return _hasSavedStateForOcrHelpDlg; }
			set { _hasSavedStateForOcrHelpDlg = value; }
		}

		/// <summary>
		///   Cache for bitmaps used to display images in each view.
		/// </summary>
		protected BitmapCache _bmpCache;

		/// <summary>
		/// Set by the constructor. Android constructs the application before any activity or
		/// service of the process starts, so static access from those components sees it.
		/// </summary>
		protected static Application _app;

		public Color _appColor;

		/// <summary>
		/// Holds the current user's round profile image; the CreateProfilePicture overloads fill it
		/// and UpdateAccountPictures encodes it.
		/// </summary>
		protected Bitmap _profilePicture;

		protected Bitmap _profileBackgroundPictureLarge;

		/// <summary>
		/// Holds a capture between the camera screen and the CameraPicture-based Create* methods,
		/// which set it to null after use.
		/// </summary>
		protected CameraPicture _cameraPicture;

		protected Bitmap _standardProfilePicture;

		protected Bitmap _standardBackgroundPicture;

		protected Drawable _activityFeedItemPicture;

		protected bool _pushRegistered = false;

		#endregion

		/// <summary>
		/// The empty string, not null, means no image is waiting to be refreshed.
		/// </summary>
		protected string _backgroundImageToInvalidate = "";
		protected string _profileImageToInvalidate = "";

		// Web view local data
		protected string _localUrlData = "";

		public int ProgressDialogTheme
		{
			get { return _progressDialogTheme; }
			protected set { }
		}

		protected int _progressDialogTheme = 2;

		// ---------------------
		//

		public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
			// The (IntPtr, JniHandleOwnership) constructor is the one the runtime calls when
			// Android instantiates this class. The cache is built here rather than in OnCreate, so
			// BmpCache is ready before OnCreate runs; it uses cache name sk_bmp_cache and version
			// 1.0.
			_bmpCache = BitmapCache.CreateCache(Android.App.Application.Context, "sk_bmp_cache", "1.0");

			// Publishes the instance for TheApplication before OnCreate, so static access during
			// startup sees this object.
			_app = this;

			// Initial color comes from the header_background resource; ApplicationColor or the
			// public field can replace it later.
			_appColor = Resources.GetColor(Resource.Color.header_background);
		}

		public void ClearCache()
		{
			// Delegates to the bitmap cache only; bitmaps held in this class's fields, such as
			// ProfilePicture, are untouched.
			_bmpCache.ClearCache();
		}

		// put this to reset the cached feeds when lost contact with server
		public void ResetFeeds()
		{
			// Drops every cached organization feed list, so TryGetFeeds misses for all ids until
			// AddOrUpdateFeeds refills them.
			if (_orgFeeds != null)
				_orgFeeds.Clear();

			// Requests a full, optimized, non-blocking collection so released feed objects can be
			// reclaimed soon; with Optimized the runtime may decide not to collect.
			System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Optimized, false);
		}

		/// <summary>
		/// Returns true whenever the id is present as a key, even when the stored value is null or
		/// not an IList&lt;Feed&gt;, so a true result can still carry a null list.
		/// </summary>
		public bool TryGetFeeds(string organizationid, out IList<Feed> feeds)
		{
			// check if we have a cached list of feeds
			bool found = false;
			feeds = null;

			if (_orgFeeds != null && _orgFeeds.Contains(organizationid))
			{
				feeds = _orgFeeds[organizationid] as IList<Feed>;

				found = true;
			}

			return found;
		}

		public void AddOrUpdateFeeds(string organizationid, IList<Feed> feeds)
		{
			// When the id already exists, the old list is emptied before the new one replaces it,
			// so any screen still holding the old list sees it become empty. A null organizationid
			// throws, because Hashtable rejects null keys.
			if (_orgFeeds.Contains(organizationid))
			{
				(_orgFeeds[organizationid] as IList<Feed>).Clear();
				_orgFeeds[organizationid] = feeds;
			}
			else
			{
				_orgFeeds.Add(organizationid, feeds);
			}
		}

		/// <summary>
		/// Same lookup rule as TryGetFeeds: a present key yields true even when the value does not
		/// cast to Organization.
		/// </summary>
		public bool TryGetSavedOrganization(string organizationid, out core.BL.Organization organization)
		{
			bool found = false;
			organization = null;

			if (_orgsSaved != null && _orgsSaved.Contains(organizationid))
			{
				organization = _orgsSaved[organizationid] as core.BL.Organization;

				found = true;
			}

			return found;
		}

		public void AddOrUpdateSavedOrganization(string organizationid, core.BL.Organization organization)
		{
			// Overwrites any organization stored under the same id; unlike AddOrUpdateFeeds, the
			// old object is left as it was.
			if (_orgsSaved.Contains(organizationid))
			{
				_orgsSaved[organizationid] = organization;
			}
			else
			{
				_orgsSaved.Add(organizationid, organization);
			}
		}

		/// <summary>
		/// Takes the first content entry of type PROFILE_IMAGE from the current person and starts a
		/// download for its URL. With no such entry, ProfilePicture keeps its current value;
		/// CoreFacade's Person and its Content list must be non-null here.
		/// </summary>
		private void FetchProfilePicture()
		{
			Content profileContent = null;
			foreach (Content c in CoreFacade.Instance.Person.Content)
			{
				if (c.Type.Equals(Content.AttachmentType.PROFILE_IMAGE))
				{
					profileContent = c;
					break;
				}
			}
			if (profileContent != null)
				_profilePicture = Helpers.BeginDownloadingImage(profileContent.Url, true);
		}

		public Bitmap ReceiptPreviewBitmap
		{
			get { return _receiptPreview; }
			set { _receiptPreview = value; }
		}

		public ViewTag SavedViewTag
		{
			get { return _savedViewTag; }
			set { _savedViewTag = value; }
		}

		public DialogBase.OnResultListener SavedDialogListener
		{
			get { return _savedDialogListener; }
			set { _savedDialogListener = value; }
		}

		public Person SavedPerson
		{
			get { return _savedPerson; }
			set { _savedPerson = value; }
		}

		public HashSet<Java.Lang.Integer> SavedSelectedExpenses
		{
			get { return _savedSelectedExpenses; }
			set { _savedSelectedExpenses = value; }
		}

		public Android.Support.V4.App.Fragment SavedFragment
		{
			get { return _savedFragment; }
			set { _savedFragment = value; }
		}

		public IList<PageAdapter> SavedFeedsPageAdapter
		{
			get { return _savedFeedsPageAdapter; }
			set { _savedFeedsPageAdapter = value; }
		}


		/// <summary>
		/// Save list of feeds to application state to be able to restore it after signal with activity restart.
		/// </summary>
		/// <param name="feedItems">The list is the list of feed items to save.</param>
		/// <param name="key">String identifier of the calling instance to be able to distinguish results inside the PppApplication for each getter.</param>
		public void SaveFeedItems(IList<FeedItem> feedItems, string key)
		{
			// A second save under the same key replaces the first list without merging the two.
			if (_savedFeedItems.Contains(key))
			{
				_savedFeedItems[key] = feedItems;
			}
			else
			{
				_savedFeedItems.Add(key, feedItems);
			}
		}

		/// <summary>
		/// Get saved list of feeds from application state.
		/// </summary>
		/// <param name="key">String identifier of the calling instance to be able to distinguish results inside the PppApplication for each getter.</param>
		/// <returns></returns>
		public IList<FeedItem> GetFeedItems(String key)
		{
			// Removes the entry before returning it, so each saved list is handed out once; a
			// repeated call with the same key, or a key never saved, returns null.
			if (_savedFeedItems.Contains(key))
			{
				IList<FeedItem> items = _savedFeedItems[key] as IList<FeedItem>;
				_savedFeedItems.Remove(key);
				return items;
			}
			else
			{
				return null;
			}
		}

		public string LocalUrlData
		{
			get { return _localUrlData; }
			set { _localUrlData = value; }
		}

		/// <summary>
		/// Each event starts with an empty delegate, so it is never null and raising it with no
		/// subscribers does nothing.
		/// </summary>
		public event EventHandler NewReceiptNotification = delegate { };

		public event EventHandler NewExpenseNotification = delegate { };

		public event EventHandler NewOfferNotification = delegate { };

		public event EventHandler NewMessageNotification = delegate { };

		/// <summary>
		/// Raises the event synchronously on the caller's thread with this application as sender;
		/// handlers that touch views depend on the caller already being on the UI thread.
		/// </summary>
		public void NotifyNewReceiptNotification(NewReceiptEventArgs args)
		{
			if (NewReceiptNotification != null)
				NewReceiptNotification(this, args);
		}

		public void NotifyNewExpenseNotification(NewExpenseEventArgs args)
		{
			if (NewExpenseNotification != null)
				NewExpenseNotification(this, args);
		}

		public void NotifyNewOfferNotification(NewOfferEventArgs args)
		{
			if (NewOfferNotification != null)
				NewOfferNotification(this, args);
		}

		public void NotifyNewMessageNotification(NewMessageEventArgs args)
		{
			if (NewMessageNotification != null)
				NewMessageNotification(this, args);
		}

		public Receipt ReceiptToChange
		{
			get { return _receiptToChange; }
			set { _receiptToChange = value; }
		}

		public Store StoreToChange
		{
			get { return _storeToChange; }
			set { _storeToChange = value; }
		}

		public Tracker GATracker
		{
			get { return _tracker; }
		}


		public ExpenseReport ExpenseReport
		{
			get { return _expenseReport; }
			set { _expenseReport = value; }
		}

		public ExpenseReport ExpenseReportSaved
		{
			get { return _expenseReportSaved; }
			set { _expenseReportSaved = value; }
		}

		public List<FleetManagementTrip> FleetManagementTrips
		{
			get { return _fleetManagementTrips; }
			set { _fleetManagementTrips = value; }
		}

		public int CurrentReceiptCount
		{
			get { return _currentReceiptCount; }
			set { _currentReceiptCount = value; }
		}

		public int CurrentMessageCount
		{
			get { return _currentMessageCount; }
			set { _currentMessageCount = value; }
		}

		public int CurrentOfferCount
		{
			get { return _currentOfferCount; }
			set { _currentOfferCount = value; }
		}

		public Android.Graphics.Color ApplicationColor
		{
			get { return _appColor; }
			set
			{
				_appColor = value;
			}
		}

		/// <summary>
		/// Null until the constructor has run.
		/// </summary>
		public static Application TheApplication
		{
			get { return _app; }
		}

		public BitmapCache BmpCache
		{
			get { return _bmpCache; }
			set { _bmpCache = value; }
		}

		public core.BL.Store Store
		{
			get { return _store; }
			set { _store = value; }
		}


		/// <summary>
		/// The only property guarded by _stateLocker; the lock orders reads and writes of the
		/// reference across threads but does nothing for edits to the receipt's own fields.
		/// </summary>
		public core.BL.Receipt Receipt
		{
			get
			{
				// CRITICAL REGION START
				lock (_stateLocker)
				{
					return _receipt;
				}
				// CRITICAL REGION END

			}

			set
			{
				// CRITICAL REGION START
				lock (_stateLocker)
				{
					_receipt = value;
				}
				// CRITICAL REGION END
			}
		}

		public bool ReadOnly
		{
			get { return _readonly; }
			set
			{
				_readonly = value;
			}
		}

		/// <summary>
		/// This set holds int values, while SelectedPositions holds Java.Lang.Integer, so the two
		/// sets cannot be compared with each other directly.
		/// </summary>
		public HashSet<int> LockedReceipts
		{
			get { return _locked_receipts; }
			set { _locked_receipts = value; }
		}

		public HashSet<Java.Lang.Integer> SelectedPositions
		{
			get { return _selected_positions; }
			set { _selected_positions = value; }
		}

		public IList<core.BL.Receipt> SavedReceipts
		{
			get { return _saved_receipts; }
			set { _saved_receipts = value; }
		}

		public Bitmap StandardProfilePicture
		{
			get { return _standardProfilePicture; }
			set { _standardProfilePicture = value; }
		}

		/// <summary>
		/// Decodes home_background on the first read and keeps the result; assigning null makes the
		/// next read decode it again.
		/// </summary>
		public Bitmap StandardBackgroundPicture
		{
			get
			{
				if (_standardBackgroundPicture == null)
				{
					_standardBackgroundPicture = BitmapFactory.DecodeResource(Resources, Resource.Drawable.home_background);
				}
				return _standardBackgroundPicture;
			}
			set { _standardBackgroundPicture = value; }

		}

		public Bitmap ProfilePicture
		{
			get { return _profilePicture; }
			set { _profilePicture = value; }
		}

		public Drawable ActivityFeedItemPicture
		{
			get { return _activityFeedItemPicture; }
			set { _activityFeedItemPicture = value; }
		}

		// ---------------------------------------



		#region profilechange
		public void ResetAccountImages()
		{
			// Only drops the references to the current profile and cover bitmaps without recycling
			// them; StandardProfilePicture and StandardBackgroundPicture are kept.
			_profilePicture = null;
			_profileBackgroundPictureLarge = null;
		}

		public string BackgroundImageToInvalidate
		{
			get { return _backgroundImageToInvalidate; }
			set { _backgroundImageToInvalidate = value; }
		}

		public string ProfileImageToInvalidate
		{
			get { return _profileImageToInvalidate; }
			set { _profileImageToInvalidate = value; }
		}

		public Bitmap ProfileBackgroundPictureLarge
		{
			get { return _profileBackgroundPictureLarge; }
			set { _profileBackgroundPictureLarge = value; }
		}


		public CameraPicture CameraPicture
		{
			get { return _cameraPicture; }
			set { _cameraPicture = value; }
		}

		public bool PushRegistered
		{
			get
			{
				return _pushRegistered;
			}

			set
			{
				_pushRegistered = value;
			}
		}


		public List<TravelDeduction> TravelDedutions { get; set; }

		public List<TravelAccomodation> TravelAccommodations { get; set; }

		public ExpenseRecord ExpenseRecord { get; set; }
		#endregion

		protected Tracker _tracker = null;

		/// <summary>
		/// Keyed URL cache entries: SaveURLCache serializes the whole dictionary and
		/// RestoreURLCache replaces it whole, and every access goes through _urlCacheLocker.
		/// </summary>
		protected Dictionary<string, CacheEntry> _urlCacheEntries = new Dictionary<string, CacheEntry>();
		protected object _urlCacheLocker = new object();


		/// <summary>
		/// Writes the entire dictionary as one JSON string under the preferences key URLCache, so
		/// the cost grows with the entry count. It runs only when called; adding or removing an
		/// entry does not save.
		/// </summary>
		public void SaveURLCache()
		{
			lock (_urlCacheLocker)
			{
				Utilities.WriteLine("Saving {0} entries from URLCache", _urlCacheEntries.Count);
				string urlcachedata = JsonConvert.SerializeObject(_urlCacheEntries);
				ApplicationPreferencesFactory.Preferences(this).PutString("URLCache", urlcachedata).Apply();
			}
		}

		protected void RestoreURLCache()
		{
			lock (_urlCacheLocker)
			{
				// With nothing stored, the existing empty dictionary is kept. Otherwise the
				// deserialized dictionary replaces it outright and drops any entries added before
				// this call.
				string urlcachedata = ApplicationPreferencesFactory.Preferences(this).GetString("URLCache");
				if (!string.IsNullOrEmpty(urlcachedata))
				{
					_urlCacheEntries = JsonConvert.DeserializeObject<Dictionary<string, CacheEntry>>(urlcachedata);
					Utilities.WriteLine("Restored {0} entries to URLCache", _urlCacheEntries.Count);
				}
			}
		}

		public void RemoveURLCacheEntry(string key)
		{
			lock (_urlCacheLocker)
			{
				// A missing key is ignored, because Dictionary.Remove just returns false.
				_urlCacheEntries.Remove(key);
			}
		}

		public void AddUrlCacheEntry(string key, CacheEntry entry)
		{
			lock (_urlCacheLocker)
			{
				// The first writer wins: an existing key keeps its entry, so replacing an entry
				// needs RemoveURLCacheEntry first.
				if (!_urlCacheEntries.ContainsKey(key))
					_urlCacheEntries.Add(key, entry);
			}
		}

		/// <summary>
		/// Returns null when the key is absent.
		/// </summary>
		public CacheEntry TryGetURLCacheEntry(string key)
		{
			lock (_urlCacheLocker)
			{
				CacheEntry entry = null;
				_urlCacheEntries.TryGetValue(key, out entry);
				return entry;
			}
		}

		/// <summary>
		/// Turns the captured CameraPicture bytes into the large cover bitmap. A bounds-only decode
		/// reads the size, CalculateInSampleSize picks a subsampling factor against 1280 by 720,
		/// the real decode uses that factor, and the result is rotated by the capture's rotation.
		/// CameraPicture must be set and is cleared at the end, so each capture is used once.
		/// </summary>
		public void CreateBackgroundPicture()
		{
			BitmapFactory.Options op = new BitmapFactory.Options();

			op.InJustDecodeBounds = true;
			// With InJustDecodeBounds true, no pixels are allocated and the decoder returns null;
			// only op.OutWidth and op.OutHeight are filled, which is what CalculateInSampleSize
			// reads.
			using (var bitmap = BitmapFactory.DecodeByteArray(CameraPicture.ImageArray, 0, CameraPicture.ImageArray.Length, op))
			{ }
			op.InJustDecodeBounds = false;
			op.InPurgeable = true;
			op.InSampleSize = ImageUtils.CalculateInSampleSize(op, 1280, 720);
			Bitmap toSave = BitmapFactory.DecodeByteArray(CameraPicture.ImageArray, 0, CameraPicture.ImageArray.Length, op);
			_app.ProfileBackgroundPictureLarge = ImageUtils.RotateImage(toSave, CameraPicture.Rotation);
			CameraPicture = null;
			// Forces a full collection so the large intermediate decode can be released soon.
			System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Default, false);
		}

		/// <summary>
		/// Builds the round profile bitmap from CameraPicture by a sampled decode against 640 by
		/// 480, a centered square crop, circle clipping and then rotation. For a 640 by 480 decode
		/// the crop starts at x = 320 - 240 = 80 and takes 480 by 480; for 480 by 640 it starts at
		/// y = 80.
		/// </summary>
		public void CreateProfilePicture()
		{
			BitmapFactory.Options op = new BitmapFactory.Options();
			//  Receipt pictures may be rotated so the picture is right side up for viewing on the mobile device.
			op.InJustDecodeBounds = true;
			using (var bitmap = BitmapFactory.DecodeByteArray(CameraPicture.ImageArray, 0, CameraPicture.ImageArray.Length, op))
			{ };
			op.InJustDecodeBounds = false;
			op.InPurgeable = true;
			op.InSampleSize = ImageUtils.CalculateInSampleSize(op, 640, 480);

			Bitmap toSave = BitmapFactory.DecodeByteArray(CameraPicture.ImageArray, 0, CameraPicture.ImageArray.Length, op);

			Bitmap squaredBitmap = null;
			// When width equals height this branch runs with offset 0 and keeps the whole image.
			if (toSave.Width >= toSave.Height)
			{
				squaredBitmap = Bitmap.CreateBitmap(
				toSave,
				toSave.Width / 2 - toSave.Height / 2,
				0,
				toSave.Height,
				toSave.Height
				);
			}
			else
			{
				squaredBitmap = Bitmap.CreateBitmap(
				toSave,
				0,
				toSave.Height / 2 - toSave.Width / 2,
				toSave.Width,
				toSave.Width
				);
			}

			// Bitmap.CreateBitmap can hand back its source when the crop covers the whole image,
			// so the source is recycled only when a separate bitmap was made; recycling a shared
			// one would destroy the square still in use.
			if (toSave != squaredBitmap)
			{
				toSave.Recycle();
				toSave.Dispose();
				toSave = null;
			}
			Bitmap profilePicture = ImageUtils.GetBitmapClippedCircle(squaredBitmap);
			// Same check for the circle clip: the square is freed only when GetBitmapClippedCircle
			// returned a different bitmap.
			if (squaredBitmap != profilePicture)
			{
				squaredBitmap.Recycle();
				squaredBitmap.Dispose();
				squaredBitmap = null;
			}
			// Rotation is applied after the circle clip, so the crop is taken in the unrotated
			// image. CameraPicture is still read here, before it is cleared on the next line.
			_app.ProfilePicture = ImageUtils.RotateImage(profilePicture, CameraPicture.Rotation);
			CameraPicture = null;
			System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Default, false);
		}

		/// <summary>
		/// File variant. Orientation comes from the file's EXIF data instead of CameraPicture,
		/// subsampling targets 640 by 480 rather than the 1280 by 720 of the byte variant, and
		/// CameraPicture is left untouched.
		/// </summary>
		public void CreateBackgroundPicture(string path)
		{
			int orientation = ImageUtils.GetOrientationFromExifMetadata(path);
			BitmapFactory.Options op = new BitmapFactory.Options();

			op.InJustDecodeBounds = true;
			using (var bitmap = BitmapFactory.DecodeFile(path, op))
			{ }
			op.InJustDecodeBounds = false;
			op.InPurgeable = true;
			op.InSampleSize = ImageUtils.CalculateInSampleSize(op, 640, 480);
			Bitmap toSave = BitmapFactory.DecodeFile(path, op);
			_app.ProfileBackgroundPictureLarge = ImageUtils.RotateImage(toSave, orientation);
			System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Default, false);
		}

		public void CreateProfilePicture(string path)
		{
			// The EXIF orientation is read before decoding, because a decoded Bitmap carries no
			// such metadata; the sample, crop, clip and rotate steps below match the byte variant.
			int orientation = ImageUtils.GetOrientationFromExifMetadata(path);
			BitmapFactory.Options op = new BitmapFactory.Options();
			//  Receipt pictures may be rotated so the picture is right side up for viewing on the mobile device.
			op.InJustDecodeBounds = true;
			using (var bitmap = BitmapFactory.DecodeFile(path, op))
			{ }
			op.InJustDecodeBounds = false;
			op.InPurgeable = true;
			op.InSampleSize = ImageUtils.CalculateInSampleSize(op, 640, 480);

			Bitmap toSave = BitmapFactory.DecodeFile(path, op);
			Bitmap squaredBitmap = null;

			if (toSave.Width >= toSave.Height)
			{
				squaredBitmap = Bitmap.CreateBitmap(
				toSave,
				toSave.Width / 2 - toSave.Height / 2,
				0,
				toSave.Height,
				toSave.Height
				);
			}
			else
			{
				squaredBitmap = Bitmap.CreateBitmap(
				toSave,
				0,
				toSave.Height / 2 - toSave.Width / 2,
				toSave.Width,
				toSave.Width
				);
			}

			if (toSave != squaredBitmap)
			{
				toSave.Recycle();
				toSave.Dispose();
				toSave = null;
			}
			Bitmap profilePicture = ImageUtils.GetBitmapClippedCircle(squaredBitmap);
			if (squaredBitmap != profilePicture)
			{
				squaredBitmap.Recycle();
				squaredBitmap.Dispose();
				squaredBitmap = null;
			}
			_app.ProfilePicture = ImageUtils.RotateImage(profilePicture, orientation);
			System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Default, false);
		}

		/// <summary>
		/// Writes the current ProfilePicture and/or ProfileBackgroundPictureLarge into
		/// person.Content as base64 JPEG entries, reusing an existing entry of the matching type or
		/// appending a new one. It only edits the person object and sends nothing itself; the
		/// bitmap for each requested flag must be non-null.
		/// </summary>
		public void UpdateAccountPictures(bool profile, bool background, Person person)
		{ Content content = null;
			
			if (profile)
			{
				//If a profile picture was changed and the person object already exist, update its picture on server
				bool found = false;
				// A null Content list is replaced with an empty one, so the new entry can be
				// appended below.
				if (person.Content == null)
				{
					person.Content = new List<Content>();
					content = new Content();
				}
				else
				{
					// SingleOrDefault throws if more than one PROFILE_IMAGE entry exists, so the
					// list must hold at most one entry of each type.
					content = person.Content.SingleOrDefault(c => {
						return c.Type == Content.AttachmentType.PROFILE_IMAGE;
					});
					if (content == null)
					{
						content = new Content();
					}
					else
					{
						found = true;
					}
				}

				MemoryStream profileStream = new MemoryStream();
				// Quality 100 keeps the most detail at the largest size. The base64 text is about
				// four thirds the JPEG byte count, so 300,000 bytes become 400,000 characters.
				ProfilePicture.Compress(Bitmap.CompressFormat.Jpeg, 100, profileStream);
				content.Type = Content.AttachmentType.PROFILE_IMAGE;
				content.ContentType = "image/jpeg"; //used to be image/PNG before 
				content.Data = System.Convert.ToBase64String(profileStream.ToArray());
				content.Url = ""; //Url should NOT contain any character which is unsafe (!, ~, *,
				//                  '  ,(, ), # ,% , =, :, + ,\ ,, /)
				if (!found)
					person.Content.Add(content);
				profileStream.Dispose();
			}

			if (background)
			{
				bool found = false;
				if (person.Content == null)
				{
					person.Content = new List<Content>();
					content = new Content();
				}
				else
				{
					// Same reuse-or-append rule as the profile branch, applied to COVER_IMAGE;
					// when both flags are set, the list created in the first branch is reused
					// here.
					content = person.Content.SingleOrDefault(c =>
					{
						return c.Type == Content.AttachmentType.COVER_IMAGE;
					});
					if (content == null)
					{
						content = new Content();
					}
					else
					{
						found = true;
					}
				}

				MemoryStream ProfileBackgroundPictureLargeStream = new MemoryStream();

				ProfileBackgroundPictureLarge.Compress(Bitmap.CompressFormat.Jpeg, 100, ProfileBackgroundPictureLargeStream);

				content.Type = Content.AttachmentType.COVER_IMAGE;
				content.ContentType = "image/jpeg"; //used to be image/PNG before
				content.Data = System.Convert.ToBase64String(ProfileBackgroundPictureLargeStream.ToArray());
				content.Url = "";   //  Url should NOT contain any character which is unsafe (!, ~, *,
									//  '  ,(, ), # ,% , =, :, + ,\ ,, /)
				if(!found)
					person.Content.Add(content);
				ProfileBackgroundPictureLargeStream.Dispose();
			}
		}

		public override void OnCreate()
		{
			// Order matters here: Utilities gets the context before its first WriteLine, and the
			// activity table is filled before lifecycle callbacks are registered at the end.
			base.OnCreate();

			// AppName stays null until this line has run.
			_appName = Resources.GetString(Resource.String.app_name);

			Notifications.CreateNotificationChannels(this);
			// Attached before the remaining startup work, so exceptions raised later in OnCreate
			// reach HandleUnhandledExceptionRaiser.
			AndroidEnvironment.UnhandledExceptionRaiser += HandleUnhandledExceptionRaiser;

			// Set before the first Utilities.WriteLine below.
			Utilities.SetAndroidContext(this);

			Utilities.WriteLine("OnCreate called");

			try
			{
				// Installs a process-wide Java cookie manager, so HTTP connections made through
				// java.net share cookies. The URL cache restore sits in the same try, so a failure
				// there is also swallowed and leaves the cache empty.
				Java.Net.CookieHandler.Default = (CookieHandler)new Java.Net.CookieManager();
				RestoreURLCache();

				Android.Gms.Analytics.GoogleAnalytics analytics = Android.Gms.Analytics.GoogleAnalytics.GetInstance(this);
				// Analytics hits queued on the device are dispatched every 20 seconds.
				analytics.SetLocalDispatchPeriod(20);
				if (_tracker != null)
				{
					_tracker.EnableExceptionReporting(true);
				}
			}
			catch { }

			// version 3.1.0
			Utilities.ClearStores3_1_0(ApplicationContext);
			// version 3.6.0
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_3_6_0", ApplicationContext, true, true);
			// version 3.7.0
			Utilities.ClearApplication3_7_0(ApplicationContext);
			// version 3.9.3
			Utilities.ClearExpenseReports3_9_3(ApplicationContext);
			// version 4.0.0
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_4_0_0", ApplicationContext, true, false);
			// version 4.4.0 (Clear database explicitly because of filtering introduced in the expense report)
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_4_4_0", ApplicationContext, true, false);
			// version 4.7.8
			Utilities.ClearApplication4_7_8(ApplicationContext);
			// version 4.8.5.2
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_4_8_5_2", ApplicationContext, true, false);
			// version 4.8.7
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_4_8_7", ApplicationContext, true, false);
			// version 4.10.3
			Utilities.ClearFullApplicationByVersionKey("CLEARED_APPLICATION_4_10_3", ApplicationContext, true, false);


			// The stock profile image is cropped to 50 dp converted to pixels; the decoded
			// original is freed only when the crop produced a new bitmap.
			Bitmap standardSmallProfilePicture = BitmapFactory.DecodeResource(Resources, Resource.Drawable.standard_user_image_top_list_70dp);
			StandardProfilePicture = ImageUtils.GetCroppedBitmap(standardSmallProfilePicture, (int)ScreenMetrics.DpToPixels(50f, this));
			if (StandardProfilePicture != standardSmallProfilePicture)
			{
				standardSmallProfilePicture.Recycle();
				standardSmallProfilePicture.Dispose();
				standardSmallProfilePicture = null;
			}

			// The size of icons for displaying "latest item" in the main header
			Drawable standardActivityFeedItemPicture = new BitmapDrawable(BitmapFactory.DecodeResource(ApplicationContext.Resources, Helpers.IsDarkMode() ? Resource.Drawable.centerless_circle_icon_96dp_dark : Resource.Drawable.centerless_circle_icon_96dp));
			// The icon side is half of the large_icon_size integer resource, in dp, converted to
			// pixels. The integer division drops any half, so 45 becomes 22.
			int web_view_icon_size = (int)ScreenMetrics.DpToPixels(Resources.GetInteger(Resource.Integer.large_icon_size) / 2, Android.App.Application.Context);
			ActivityFeedItemPicture = ImageUtils.ScaleDrawable(standardActivityFeedItemPicture, web_view_icon_size, web_view_icon_size);

			// Only these six activity types get entries; lifecycle callbacks and IsActivity*
			// queries ignore any other activity. Keys are Type.GetHashCode values, so a lookup
			// must pass the exact activity type and not a base type.
			_activityStatusTable.Add(typeof(MainActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(MainActivity), typeof(MainActivity).ToString()));
			_activityStatusTable.Add(typeof(LoginActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(LoginActivity), typeof(LoginActivity).ToString()));
			_activityStatusTable.Add(typeof(ReceiptActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(ReceiptActivity), typeof(ReceiptActivity).ToString()));
			_activityStatusTable.Add(typeof(SelectStoresActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(SelectStoresActivity), typeof(SelectStoresActivity).ToString()));
			_activityStatusTable.Add(typeof(StoreOverviewActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(StoreOverviewActivity), typeof(StoreOverviewActivity).ToString()));
			_activityStatusTable.Add(typeof(WebViewActivity).GetHashCode(), new ActiveActivity(ActiveActivity.Status.NONEXISTENT, typeof(WebViewActivity), typeof(WebViewActivity).ToString()));

			// Whatever thread raises this event runs the handler; the handler locks, so concurrent
			// raises act once.
			Utilities.UnauthorizedAccess += handleUnauthorizedAccess;

			// -------------
			RegisterActivityLifecycleCallbacks(this);
		}

		/// <summary>
		/// Reports an unhandled managed exception to analytics as a non-fatal hit carrying its
		/// stack trace. It does not set e.Handled, so the runtime's normal crash handling still
		/// follows, and any failure while reporting is swallowed so it cannot replace the original
		/// exception.
		/// </summary>
		private void HandleUnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
		{
			try
			{
				if (_tracker != null)
				{
					var eb = new Android.Gms.Analytics.HitBuilders.ExceptionBuilder();
					eb.SetDescription(e.Exception.StackTrace);
					eb.SetFatal(false);

					var hitParam = eb.Build();
					Dictionary<string, string> captureSet = new Dictionary<string, string>();
					// The built hit parameters are copied key by key into a Dictionary<string,
					// string>, the form passed to Tracker.Send here.
					foreach (string key in hitParam.Keys)
					{
						captureSet.Add(key.ToString(), hitParam[key].ToString());
					}

					_tracker.Send(captureSet);
				}
			}
			catch { }
		}

		protected override void Dispose(bool disposing)
		{
			// Frees the standard profile bitmap and detaches the exception hook before base
			// disposal.
			_standardProfilePicture.Recycle();
			_standardProfilePicture.Dispose();
			_standardProfilePicture = null;

			AndroidEnvironment.UnhandledExceptionRaiser -= HandleUnhandledExceptionRaiser;
			base.Dispose(disposing);
		}

		protected Hashtable _imagesToRecycle = new Hashtable();

		/// <summary>
		/// Logs the user out on the first unauthorized event; checking and setting the flag inside
		/// the lock turns later events into no-ops until GotUnAuthenticationEvent is assigned. If
		/// the user is already logged out nothing else happens, but the flag is still set.
		/// </summary>
		private void handleUnauthorizedAccess(object sender, EventArgs e)
		{
			lock (_handleUnauthorizedAccessLocker)
			{
				if (!_gotUnAuthenticationEvent)
				{
					_gotUnAuthenticationEvent = true;
					if (Utilities.LoginInfo.LoggedIn)
					{
						Utilities.LoginInfo.LoggedIn = false;
						Utilities.LoginInfo.AuthenticationToken = null;
						Utilities.WriteLine("unauthorized");
						// NewTask is required because the activity is started from the application
						// context and not from an activity.
						Intent Intent = new Intent(this, typeof(LoginActivity));
						Intent.PutExtra("expense_preview_url", AppTargetSelector.Instance.CurrentTarget.OldLoginURL);

						// When a person is known, the login screen gets that person's email and a
						// flag asking for a new password.
						if (CoreFacade.Instance.Person != null)
						{
							Intent.PutExtra(Constants.PARAM_NEW_PASS_REQUIRED_USERNAME, CoreFacade.Instance.Person.Email);
							Intent.PutExtra(Constants.PARAM_NEW_PASS_REQUIRED, true);
						}

						Intent.SetFlags(ActivityFlags.NewTask);
						StartActivity(Intent);
					}
				}
			}
		}

		/// <summary>
		/// Android calls OnTerminate only in emulated environments, so on devices the callbacks
		/// stay registered until the process ends.
		/// </summary>
		public override void OnTerminate()
		{
			Utilities.WriteLine("OnTerminate called");

			UnregisterActivityLifecycleCallbacks(this);
			base.OnTerminate();
		}

		/// <summary>
		/// Treats RUNNING and STOPPED as alive; NONEXISTENT, or a type missing from the table,
		/// gives false. A paused activity still counts as RUNNING, because OnActivityPaused leaves
		/// the state unchanged.
		/// </summary>
		public bool IsActivityAlive(System.Type type)
		{
			int hashKey = type.GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				ActiveActivity a = _activityStatusTable[hashKey] as ActiveActivity;
				Utilities.WriteLine("IsActivityAlive: {0}", a.State.ToString());
				if (a.State.Equals(ActiveActivity.Status.RUNNING) || a.State.Equals(ActiveActivity.Status.STOPPED))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True only for STOPPED, that is after OnActivityStopped and before the next resume or
		/// destroy.
		/// </summary>
		public bool IsActivityInBackground(System.Type type)
		{
			int hashKey = type.GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				ActiveActivity a = _activityStatusTable[hashKey] as ActiveActivity;
				if (a.State == ActiveActivity.Status.STOPPED)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True only for RUNNING, which is set on resume; an activity that has started but not yet
		/// resumed still reads NONEXISTENT or STOPPED.
		/// </summary>
		public bool IsActivityInForground(System.Type type)
		{
			int hashKey = type.GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				ActiveActivity a = _activityStatusTable[hashKey] as ActiveActivity;
				if (a.State == ActiveActivity.Status.RUNNING)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Only logs; creation does not change the state, so an activity reads NONEXISTENT until
		/// its first resume.
		/// </summary>
		public void OnActivityCreated(Android.App.Activity activity, Android.OS.Bundle savedInstanceState)
		{
			Utilities.WriteLine("Activity state is created: " + activity.ToString());
		}

		public void OnActivityDestroyed(Android.App.Activity activity)
		{
			// Entries are per type, not per instance, so the latest callback from any instance of
			// that type decides the stored state.
			int hashKey = activity.GetType().GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				Utilities.WriteLine("Activity state is now destroyed: " + activity.ToString());
				(_activityStatusTable[hashKey] as ActiveActivity).State = ActiveActivity.Status.NONEXISTENT;
			}
		}

		/// <summary>
		/// Only logs; the state stays RUNNING while paused.
		/// </summary>
		public void OnActivityPaused(Android.App.Activity activity)
		{
			Utilities.WriteLine("Activity paused: " + activity.ToString());
		}

		public void OnActivityResumed(Android.App.Activity activity)
		{
			int hashKey = activity.GetType().GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				Utilities.WriteLine("Activity state is now running: " + activity.ToString());
				(_activityStatusTable[hashKey] as ActiveActivity).State = ActiveActivity.Status.RUNNING;
			}
		}

		/// <summary>
		/// Only logs; no state is saved here.
		/// </summary>
		public void OnActivitySaveInstanceState(Android.App.Activity activity, Android.OS.Bundle outState)
		{
			Utilities.WriteLine("Activity SaveInstanceState: " + activity.ToString());
		}

		/// <summary>
		/// Only logs; the state changes to RUNNING on resume, not on start.
		/// </summary>
		public void OnActivityStarted(Android.App.Activity activity)
		{
			Utilities.WriteLine("Activity started: " + activity.ToString());
		}

		public void OnActivityStopped(Android.App.Activity activity)
		{
			// Marks the type STOPPED, which IsActivityAlive and IsActivityInBackground both read.
			int hashKey = activity.GetType().GetHashCode();
			if (_activityStatusTable.ContainsKey(hashKey))
			{
				Utilities.WriteLine("Activity state is now stopped: " + activity.ToString());
				(_activityStatusTable[hashKey] as ActiveActivity).State = ActiveActivity.Status.STOPPED;
			}
		}

		/// <summary>
		/// Maps Type.GetHashCode of each tracked activity type to its ActiveActivity record;
		/// OnCreate fills it and the lifecycle callbacks above update it.
		/// </summary>
		protected Hashtable _activityStatusTable = new Hashtable();
	}
}

// The app's constants by the names its screens use (missing from the first commit); values from Application.Constants.
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Derives from the core constants, so screens also reach DEVICE_LANG, FOOD_BENEFIT_URL and
	/// SyncMode through this class. The string and request-code values below are const aliases of
	/// Application.Constants, fixed at compile time.
	/// </summary>
	public class Constants : core.Constants
	{
		public const string PARAM_EXPENSE_RECORD_ID = Application.Constants.PARAM_EXPENSE_RECORD_ID;
		public const string PARAM_EXPENSE_REPORT_SENT = Application.Constants.PARAM_EXPENSE_REPORT_SENT;
		/// <summary>
		/// A screen name may differ from its source name, as EXPENSEREPORT does here for
		/// EXPENSE_REPORT, and likewise PARAM_RECEIPT_IS_NEW and PARAM_FRAGMENT_CHANGE; only the
		/// value matters as an Intent extra key.
		/// </summary>
		public const string PARAM_EXPENSEREPORT_CHANGED = Application.Constants.PARAM_EXPENSE_REPORT_CHANGED;
		public const string PARAM_NEW_PASS_REQUIRED = Application.Constants.PARAM_NEW_PASS_REQUIRED;
		public const string PARAM_NEW_PASS_REQUIRED_USERNAME = Application.Constants.PARAM_NEW_PASS_REQUIRED_USERNAME;
		public const string PARAM_ORGANIZATION_ID = Application.Constants.PARAM_ORGANIZATION_ID;
		public const string PARAM_VERIFICATION_TYPE = Application.Constants.PARAM_VERIFICATION_TYPE;
		public const string PARAM_WEBVIEW_TITLE = Application.Constants.PARAM_WEBVIEW_TITLE;
		public const string PARAM_WEBVIEW_USE_CACHE = Application.Constants.PARAM_WEBVIEW_USE_CACHE;
		public const string PARAM_RECEIPT_IS_NEW = Application.Constants.PARAM_RECEIPT_NEW;
		public const string PARAM_FRAGMENT_CHANGE = Application.Constants.SIGNAL_FRAGMENT_CHANGE;
		public const string PARAM_SIGNAL_PROFILE_PIC_CHANGED = Application.Constants.SIGNAL_PROFILE_PIC_CHANGED;
		// The local broadcast the profile headers listen to.
		public const string BROADCAST_PROFILE_PICTURES_UPDATE = "TorrolixProfilePicturesUpdateBroadcast";

		/// <summary>
		/// Request codes for StartActivityForResult. The result comes back to OnActivityResult with
		/// the same code, which ExpenseReportListActivity compares against
		/// REQUEST_SHOW_EXPENSE_REPORT.
		/// </summary>
		public const int EXPENSE_RECORD_REQUEST_CODE = Application.Constants.REQUEST_ADD_EXPENSE;
		public const int EXPENSE_REPORT_REQUEST_CODE = Application.Constants.REQUEST_SHOW_EXPENSE_REPORT;
		public const int START_SCAN_RECEIPT_REQUEST_CODE = Application.Constants.REQUEST_SCAN_OCR;
		public const int TRAVEL_EXPENSE_REQUEST_CODE = Application.Constants.REQUEST_SHOW_SUBSISTENCE_ALLOWANCE;

		// What CoreFacade.Sync(int, bool) takes.
		public const int FLAGS_SYNC_PERSON = (int)UpdateType.Person;
		/// <summary>
		/// Being const, these take UpdateType's values at compile time, so a change to the enum
		/// reaches them only when this project is rebuilt.
		/// </summary>
		public const int FLAGS_SYNC_MESSAGES = (int)UpdateType.Notifications;
		public const int FLAGS_SYNC_SERVICES_AND_RELATIONS = (int)UpdateType.Organizations;
		public const int FLAGS_SYNC_CLIENT_APPLICATIONS = (int)UpdateType.ClientApplication;
		public const int FLAGS_SYNC_ACTIVITIES = (int)UpdateType.ExpenseReportAndExpenses;

		// TagListActivity's param_taglist_context (0 and none: managing tags only): CORE saves the tags itself, IMAGE leaves saving to the caller.
		public const int TAGLIST_CONTEXT_CORE_RECEIPT_TAGS = 1;
		public const int TAGLIST_CONTEXT_CORE_STORE_TAGS = 2;
		public const int TAGLIST_CONTEXT_IMAGE_RECEIPT_TAGS = 3;
		public const int TAGLIST_CONTEXT_IMAGE_STORE_TAGS = 4;

		public static string TODOS_URL => AppTargetSelector.Instance.CurrentTarget.BaseURL + "/ui/consumer/todos";
		public static string SHOW_MY_PURCHASES_URL => AppTargetSelector.Instance.CurrentTarget.BaseURL + "/ui/consumer/mypurchases";
	}
}

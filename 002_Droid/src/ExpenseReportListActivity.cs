// The list of an organization's sent or paid expense reports. They are locked for editing: a tap shows the report's page, from which a sent one
// can be taken back where the organization allows it (as the app shows other locked reports, OpenBankingWebViewActivity.openExpense).
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon")]
	public class ExpenseReportListActivity : AppCompatActivity, AdapterView.IOnItemClickListener
	{
		IList<ExpenseReport> _reports;
		string _organizationId;
		bool _paid;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.ListLayout);

			_organizationId = Intent.GetStringExtra(Application.Constants.PARAM_ORGANIZATION_ID);
			_paid = Intent.GetBooleanExtra(Application.Constants.PARAM_SHOW_PAID_EXPENSES, false);
			Title = StringResourceAccessor.GetString(_paid ? "PAID_REPORTS" : "SUBMITTED");
			// The title and the data source both follow the paid flag.
			_reports = _paid ? CoreFacade.Instance.GetPaidExpenseReports(_organizationId) : CoreFacade.Instance.GetSubmittedExpenseReports(_organizationId);

			var list = FindViewById<ListView>(Android.Resource.Id.List);
			// The rows are built in the same order as _reports, so position indexes _reports
			// directly.
			list.Adapter = new ArrayAdapter<string>(this, Resource.Layout.expense_report_list_item, _reports.Select(r => r.Name).ToList());
			list.OnItemClickListener = this;
		}

		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
			var report = _reports[position];
			var service = CoreFacade.Instance.GetOrganization(_organizationId)?.Services?.FirstOrDefault(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);
			var intent = new Intent(this, typeof(WebViewActivity));
			// The report page URL is the current target's API base plus "expensereports/" and the
			// report id, with the auth token added.
			intent.PutExtra(Application.Constants.PARAM_WEBVIEW_URL, Utilities.UriWithAuthToken(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "expensereports/" + report.Id));
			intent.PutExtra(Application.Constants.PARAM_WEBVIEW_USE_CACHE, false);
			intent.PutExtra(Application.Constants.PARAM_WEBVIEW_TITLE, report.Name);
			// Take back is offered only for submitted reports, and only when the organization's
			// expense service allows it. A missing organization or service hides the option.
			intent.PutExtra(Application.Constants.PARAM_SHOW_TAKE_BACK_REPORT, !_paid && service != null && service.UserCanTakeBackReports);
			intent.PutExtra(Application.Constants.PARAM_EXPENSE_REPORT_ID, report.Id);
			StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_EXPENSE_REPORT);
		}

		// A report taken back is open again: back to My expenses, which lists it among the ongoing ones.
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// A cancel or any other result leaves this list open.
			if (requestCode == Application.Constants.REQUEST_SHOW_EXPENSE_REPORT && resultCode == Result.Ok)
			{
				SetResult(Result.Ok, data);
				Finish();
			}
		}
	}
}

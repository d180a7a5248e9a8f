// The list of an organization's sent or paid expense reports; a tap opens the report.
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

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.ListLayout);

			_organizationId = Intent.GetStringExtra(Application.Constants.PARAM_ORGANIZATION_ID);
			bool paid = Intent.GetBooleanExtra(Application.Constants.PARAM_SHOW_PAID_EXPENSES, false);
			Title = StringResourceAccessor.GetString(paid ? "PAID_REPORTS" : "SUBMITTED");
			_reports = paid ? CoreFacade.Instance.GetPaidExpenseReports(_organizationId) : CoreFacade.Instance.GetSubmittedExpenseReports(_organizationId);

			var list = FindViewById<ListView>(Android.Resource.Id.List);
			list.Adapter = new ArrayAdapter<string>(this, Resource.Layout.expense_report_list_item, _reports.Select(r => r.Name).ToList());
			list.OnItemClickListener = this;
		}

		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
			var intent = new Intent(this, typeof(ExpenseActivityContentActivity));
			intent.PutExtra(Application.Constants.PARAM_EXPENSE_REPORT_ID, _reports[position].Id);
			intent.PutExtra(Application.Constants.PARAM_ORGANIZATION_ID, _organizationId);
			StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_EXPENSE_REPORT);
		}
	}
}

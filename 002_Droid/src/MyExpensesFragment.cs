/*
 * Shows the signed-in person's expense reports as a sectioned list with three parts: ongoing
 * reports, then per-organization counts of paid reports, then per-organization counts of submitted
 * reports. RebuildTags reads the data from CoreFacade on a background task and then swaps the new
 * rows into a GenericListAdapter on the UI thread. A rebuild runs when the activity is created and
 * again from the four handlers given to SynchronizedHelper, which receives the CoreFacade
 * Synchronized events. The _rebuildingTags flag lets only one rebuild run at a time. Tapping a row
 * opens a report list or report content activity, and a returned result may show a toast.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.droid;
using Android.Views;

namespace com.torrolix.mobile.droid
{	
    public class MyExpensesFragment : BaseListFragment, 
        AdapterView.IOnItemClickListener
    {
        /// <summary>
        /// Copied from the current person in OnActivityCreated and read by RebuildTags for the paid
        /// and submitted sections; if there is no person it keeps its earlier value.
        /// </summary>
        protected IList<Organization> _organizations;
        protected Application _app;
        protected GenericListAdapter _adapter;
        protected IList<ViewTag> _tags;
        protected ListView _listView;
        protected ProgressDialog _progressDlg;
        protected SynchronizedHelper _syncHelper;
        protected IList<ExpenseReport> _expenseReports;
        protected bool _onResumedCalled = false;
        /// <summary>
        /// Set at the start of RebuildTags and cleared on the UI thread once the rows are swapped
        /// in or the rebuild fails, so a rebuild requested while another is running is dropped
        /// rather than queued.
        /// </summary>
        protected bool _rebuildingTags = false;
        
        /// <summary>
        /// Pairs the Synchronized subscription with its removal, because both OnDestroyView and
        /// OnDetach try to unsubscribe and OnCreateView may run again for the same instance.
        /// </summary>
        bool _listeningToEvents = false;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);

            // The cast gives access to the app's GATracker, which is used for the screen view here
            // and for click events in OnItemClick.
            _app = Activity.ApplicationContext as Application;
            Helpers.CreateGAScreenView(_app.GATracker, "Expenses");

            SetFragmentTitleText(StringResourceAccessor.GetString("MY_EXPENSE_REPORTS"));
            // The dialog cannot be cancelled by the user; it is dismissed only by the rebuild
            // paths and by OnDestroy.
            _progressDlg = new ProgressDialog(Activity, Application.TheApplication.ProgressDialogTheme);
            _progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));
            _progressDlg.Indeterminate = true;
            _progressDlg.SetCancelable(false);

            _listView = ListView;
            _listView.OnItemClickListener = this; // can also override OnListItemClick instead
            _listView.SetBackgroundColor(Helpers.IsDarkMode() ? Android.Graphics.Color.Black : Android.Graphics.Color.White);

            // Without a current person, _organizations keeps whatever it held before, which is
            // null on first creation.
            if(CoreFacade.Instance.Person != null)
            {
                _organizations = CoreFacade.Instance.Person.Organizations;
            }

            Activity.SetTheme(Resource.Style.SyvitiaDialogBlue);

            // The first load runs last, after _listView and _organizations are set, because the
            // rebuild reads _organizations and assigns the adapter to _listView.
            RebuildTags();
        }

        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);

            if (!hidden)
            {
                ((Android.Support.V7.App.AppCompatActivity)Activity).SupportActionBar.Title = "";
                SetFragmentTitleText(StringResourceAccessor.GetString("MY_EXPENSE_REPORTS"));

                // An expense-report sync is requested only when none is already running, to avoid
                // overlapping syncs; its results come back through HandleSynchronized.
                if (false == CoreFacade.Instance.IsSynchronizing())
                {
                    CoreFacade.Instance.Sync(new[] { UpdateType.ExpenseReports });
                }

                // The selected organization may have changed while the fragment was hidden, so the
                // adapter is given the new one and redrawn without reloading any data.
                if (_adapter != null && _adapter.Organization != CoreFacade.Instance.CurrentlySelectedOrganization)
                {
                    _adapter.Organization = CoreFacade.Instance.CurrentlySelectedOrganization;
                    _adapter.NotifyDataSetChanged();
                }


            }
        }

        public override void OnResume()
        {
            base.OnResume();

            // If no reports were ever loaded, the guard is reset so that the next sync event can
            // start a fresh rebuild.
            if (_expenseReports == null)
            {
                _rebuildingTags = false;
            }

            // Only the first resume sets the flag; later resumes stop here.
            if(_onResumedCalled)
            {
                return;
            }

            _onResumedCalled = true;
        }

        public override void OnDestroy()
        {
            // A dialog that is still showing is dismissed before the base call, so its window is
            // not left attached to the activity being destroyed.
            if(Activity != null 
                && _progressDlg != null 
                && _progressDlg.IsShowing)
            {
                _progressDlg.Dismiss();
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Like the three handlers below, this moves the rebuild onto the UI thread, where
        /// _rebuildingTags is also cleared, so the check and the reset of the guard never race.
        /// </summary>
        protected void ExpensesUpdatedHandler(object sender, EventArgs args)
        {
            Helpers.SafeRunOnUiThread(Activity, () => 
            {
                RebuildTags();
            });
		}
        
        private void HandleExpenseReportsUpdated(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                RebuildTags();
            });
        }

        private void HandleExpenseReportsUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                RebuildTags();
            });
        }

        private void HandleExpensesUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                RebuildTags();
            });
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {

            // A new helper is created for each view and disposed in OnDestroyView; it maps the
            // Synchronized events to the four handlers above.
            _syncHelper = new SynchronizedHelper()
            {
                ExpensesUpdateHandler = ExpensesUpdatedHandler,
                ExpenseReportsUpdateHandler = HandleExpenseReportsUpdated,
                ExpenseReportsUploadHandler = HandleExpenseReportsUploaded,
                ExpensesUploadHandler = HandleExpensesUploaded,
            };

            // The flag stops a recreated view from adding a second subscription, which would make
            // every sync trigger two rebuilds.
            if (_listeningToEvents == false)
            {
                CoreFacade.Instance.Synchronized += HandleSynchronized;
                _listeningToEvents = true;
            }
            
            return inflater.Inflate(Resource.Layout.list, container, false);
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
        }

        public override void OnDestroyView()
        {
            base.OnDestroyView();

            // The unsubscribe also happens in OnDetach; the flag turns whichever runs second into
            // a no-op.
            if (_listeningToEvents == true)
            {
                CoreFacade.Instance.Synchronized -= HandleSynchronized;
                _listeningToEvents = false;
            }

            if (_syncHelper != null)
            {
                _syncHelper.Dispose();
            }
        }

        public override void OnDetach()
        {
            if (_listeningToEvents == true)
            {
                CoreFacade.Instance.Synchronized -= HandleSynchronized;
                _listeningToEvents = false;
            }

            base.OnDetach();
        }

        /// <summary>
        /// Forwards every Synchronized event to the helper, which decides which of the handlers set
        /// in OnCreateView to call.
        /// </summary>
        private void HandleSynchronized(object sender, EventArgs e)
        {
            _syncHelper.Delegate(sender, e);
        }


        /// <summary>
        /// Builds the full row list off the UI thread and then, on the UI thread, hands it to the
        /// adapter, dismisses the progress dialog and clears the guard. The header rows always come
        /// in the same order: ongoing, paid, submitted.
        /// </summary>
        protected void RebuildTags()
        {
            if(_rebuildingTags)
            {
                return;
            }
            _rebuildingTags = true;

            // The rows go into a local list, so the list the adapter is currently showing is never
            // changed from the background thread.
            var tags = new List<ViewTag>();

            Task.Factory.StartNew(() => 
            {
                Utilities.WriteLine("Fuzzy - entered update of data");

                try
                {
                    // Kept in a field so that OnResume can tell whether a load has ever completed.
                    _expenseReports = CoreFacade.Instance.GetOngoingExpenseReports(null);

                    tags.Add(new ViewTag
                    {
                        Title = StringResourceAccessor.GetString("ONGOING_ACTIVITIES"),
                        Type = ViewTag.TagType.HEADER,
                    });

                    // Caches icon URLs by organization id, so each organization is looked up once
                    // per rebuild; for example, five reports from two organizations need two
                    // GetOrganization calls.
                    Dictionary<string, string> images = new Dictionary<string, string>();
                    foreach (var expenseReport in _expenseReports)
                    {
                        // Reports without an organization id are logged and left out of the list.
                        if (string.IsNullOrEmpty(expenseReport.OrganizationId))
                        {
                            Utilities.WriteLine("ERROR: Report {0} is missing organizationId!!!!", expenseReport.Name);
                            continue;
                        }


                        string imageUrl = string.Empty;
                        if (images.ContainsKey(expenseReport.OrganizationId))
                        {
                            imageUrl = images[expenseReport.OrganizationId];
                        }
                        else
                        {
                            var org = CoreFacade.Instance.GetOrganization(expenseReport.OrganizationId);
                            // An unknown organization is not cached, so every report with that id
                            // looks it up again and is skipped.
                            if (org == null)
                            {
                                Utilities.WriteLine("Report is created for non existing organization!!!");
                                continue;
                            }

                            imageUrl = org.IconUrl;
                            images.Add(expenseReport.OrganizationId, imageUrl);
                        }

                        var count = CoreFacade.Instance.GetExpenseRecordCountByExpenseReport(expenseReport.Id);
                        var countMarkedCompleted = CoreFacade.Instance.GetExpenseRecordMarkedCompletedCountByExpenseReport(expenseReport.Id);

                        // The first matching case sets the status text: rejected with rejected
                        // records, then a server status, then an unfinished FTG report, then the
                        // plain count. For example, an FTG report with 4 records and 1 marked
                        // completed, and no status, formats EXPENSE_IS_MARKED_COMPLETED with 4 and
                        // 3. Only a count above 1 takes the plural word, so 0 uses the singular.
                        string expenseCount;
                        if (expenseReport.HasRejectedExpenseRecords && expenseReport.Status == StatusType.REJECTED)
                            expenseCount = string.Format("{0} - {1} {2}", StringResourceAccessor.GetString("REPORT_STATUS_REJECTED"), count.ToString(), count > 1 ? StringResourceAccessor.GetString("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));
                        else if (!string.IsNullOrEmpty(expenseReport.ReportStatus))
                            expenseCount = string.Format("{0} - {1} {2}", expenseReport.ReportStatus, count.ToString(), count > 1 ? StringResourceAccessor.GetString("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));
                        else if (expenseReport.IsFtg && count > countMarkedCompleted)
                            expenseCount = string.Format(StringResourceAccessor.GetString("EXPENSE_IS_MARKED_COMPLETED"), count.ToString(), (count - countMarkedCompleted).ToString());
                        else
                            expenseCount = string.Format("{0} {1}", count.ToString(), count > 1 ? StringResourceAccessor.GetString("EXPENSES") : StringResourceAccessor.GetString("EXPENSE"));

                        tags.Add(new ViewTag
                        {
                            Title = expenseReport.Name,
                            StringValue = expenseCount,
                            Datetime = expenseReport.DateCreated,
                            ImageUrl = imageUrl,
                            Type = ViewTag.TagType.ORG_ONGOING_ACTIVITIES,
                            IsChanged = expenseReport.IsChanged,
                            OrganizationId = expenseReport.OrganizationId,
                            UniqueidStr = expenseReport.Id,
                            Listener = null,
                        });
                    }

                    tags.Add(new ViewTag
                    {
                        Title = StringResourceAccessor.GetString("PAID_REPORTS"),
                        Type = ViewTag.TagType.HEADER,
                    });

                    // Adds one row per organization that has at least one paid report, showing the
                    // count; the default organization is labelled OTHER_EXPENSES instead of its
                    // name.
                    foreach (var item in _organizations)
                    {
                        var activitesExists = CoreFacade.Instance.GetPaidExpenseReportCountByOrganization(item.Id);

                        if (activitesExists > 0)
                        {
                            var organizationName = item.IsDefault ? StringResourceAccessor.GetString("OTHER_EXPENSES") : item.Name;
    
                            tags.Add(new ViewTag
                            {
                                Title = organizationName,
                                StringValue = activitesExists.ToString(),
                                Type = ViewTag.TagType.ORG_EXPENSES_PAID,
                                OrganizationId = item.Id,
                                ImageUrl = item.IconUrl,
                                Listener = null
                            });
                        }
                    }

                    tags.Add(new ViewTag
                    {
                        Title = StringResourceAccessor.GetString("SUBMITTED"),
                        Type = ViewTag.TagType.HEADER,
                    });

                    // Same rule as the paid section, but counting submitted reports and tagging
                    // the rows ORG_EXPENSES_SENT.
                    foreach (var item in _organizations)
                    {
                        var activitesExists = CoreFacade.Instance.GetSumbittedExpenseReportCountByOrganization(item.Id);

                        if (activitesExists > 0)
                        {
                            var organizationName = item.IsDefault ? StringResourceAccessor.GetString("OTHER_EXPENSES") : item.Name;

                            tags.Add(new ViewTag
                            {
                                Title = organizationName,
                                StringValue = activitesExists.ToString(),
                                Type = ViewTag.TagType.ORG_EXPENSES_SENT,
                                OrganizationId = item.Id,
                                ImageUrl = item.IconUrl,
                                Listener = null
                            });
                        }
                    }

                }
                catch(Exception ex)
                {
                    // After a failure the rows added so far are still posted by the UI step below,
                    // so the list may show only its first sections.
                    Utilities.WriteLine("Exception: {0}", ex.Message);
                    Helpers.SafeRunOnUiThread(this.Activity, () => 
                    {
                        if (_progressDlg != null && _progressDlg.IsShowing)
                        {
                            _progressDlg.Dismiss();
                        }
                        _rebuildingTags = false;
                    });
                }

                Helpers.SafeRunOnUiThread(this.Activity, () =>
                {
                    try
                    {
                        // The previous list is emptied before the new one replaces it; on the
                        // first rebuild the adapter is created and attached, and afterwards it
                        // only receives the new list through MatchList.
                        if (_tags != null)
                        {
                            _tags.Clear();
                        }
                        _tags = tags;
                        
                        if (_adapter == null)
                        {
                            _adapter = new GenericListAdapter(this.Activity, _tags, false);
                            _adapter.Organization = CoreFacade.Instance.CurrentlySelectedOrganization;
                            _listView.Adapter = _adapter;
                        }
                        else
                        {
                            _adapter.MatchList = _tags;
                        }

                        if (_progressDlg != null && _progressDlg.IsShowing)
                        {
                            _progressDlg.Dismiss();
                        }
                        // The refresh comes after the swap, and the guard is cleared last, so a
                        // new rebuild cannot start before this one's rows are shown.
                        _adapter.NotifyDataSetChanged();
                        _rebuildingTags = false;
                    }
                    catch(Exception)
                    {
                        // The guard is cleared here as well; otherwise one failed swap would block
                        // every later rebuild.
                        if (_progressDlg != null && _progressDlg.IsShowing)
                        {
                            _progressDlg.Dismiss();
                        }
                        _rebuildingTags = false;
                    }
                });
            });
        }

		/// <summary>
		/// Acts on the row's type: paid and submitted organization rows open the report list,
		/// ongoing reports open the report content, and header rows only log the analytics event.
		/// </summary>
		public void OnItemClick (AdapterView parent, View view, int position, long id)
		{
            string category = string.Empty;

            var item = view.Tag as ViewTag;

			if(item.Type == ViewTag.TagType.ORG_EXPENSES_PAID)
            {
				var intent = new Intent(this.Activity, typeof(ExpenseReportListActivity));
				// The same list activity serves both the paid and submitted rows; this flag
				// chooses which one it shows. The report id is passed too, although organization
				// rows set none.
				intent.PutExtra("param_show_paid_expenses", true);
                intent.PutExtra("param_organization_id", item.OrganizationId);
                intent.PutExtra("param_exense_report_id", item.UniqueidStr);
				// Request code 7 is not handled in OnActivityResult, so returning from the list
				// changes nothing here.
				this.StartActivityForResult(intent, 7);
            }
            else if(item.Type == ViewTag.TagType.ORG_EXPENSES_SENT)
            {
                category = "SubmittedExpenses";

                var intent = new Intent(this.Activity, typeof(ExpenseReportListActivity));
                intent.PutExtra("param_show_paid_expenses", false);
                intent.PutExtra("param_organization_id", item.OrganizationId);
                intent.PutExtra("param_exense_report_id", item.UniqueidStr);
                this.StartActivityForResult(intent, 7);
            }
            else if(item.Type == ViewTag.TagType.ORG_ONGOING_ACTIVITIES)
            {
                var intent = new Intent(this.Activity, typeof(ExpenseActivityContentActivity));
                intent.PutExtra("param_exense_report_id", item.UniqueidStr);
				intent.PutExtra("param_organization_id", item.OrganizationId);
                // Request code 9 matches the only case that OnActivityResult handles.
                this.StartActivityForResult(intent, 9);
            }

            // The category is empty for every row type except submitted.
            Helpers.CreateGAEvent(_app.GATracker, "Expenses", "ButtonPressed", category); 
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // Only OK results are handled; for code 9, a returned sent flag shows a toast, and the
            // list itself is refreshed only by the next sync event.
            if (resultCode == (int)Result.Ok)
            {
                switch (requestCode)
                {
                    case 9:
                        if (data != null)
                        {
                            bool changed = data.GetBooleanExtra("param_expensereport_changed", false);
                            bool sent = data.GetBooleanExtra("param_expensereport_sent", false);
                            if (sent == true)
                            {
                                Toast.MakeText(Activity, StringResourceAccessor.GetString("REPORT_HAS_BEEN_SENT"), ToastLength.Short).Show();
                            }
                        }
                        break;
                }
            }

            base.OnActivityResult(requestCode, resultCode, data);
        }
	}
}

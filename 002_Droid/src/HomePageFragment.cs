/*
 * Runs the home screen, which has a header pager of organizations (_va with a circle indicator)
 * and a main pager (_pager with a tab indicator) whose adapter is the feed adapter of the selected
 * organization. BuildPages runs on the first OnResume and again when a person sync arrives. It
 * splits the person's organizations, makes one NewsFeedAdapter per organization and loads the
 * first one's feeds, and the adapters report back through NotifyChange. Core sync and upload
 * events and app notifications go through HandleSynchronized and the notification handlers into
 * SoftRefresh, which reloads the current adapter's feeds unless a load is already running. Child
 * activities started for result report back in OnActivityResult, which marks feeds stale, requests
 * syncs or stores ids that a later OnResume reopens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Locations;
using Android.OS;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.droid;
using com.torrolix.mobile.resources;
using DK.Ostebaronen.Droid.ViewPagerIndicator;
using Android.Support.V4.App;
using Android.Text.Style;
using Android.Text;
using System.Timers;
using Newtonsoft.Json;
using Android.Net;

namespace com.torrolix.mobile.droid
{
    /// <summary>
    /// Acts as its own click, touch and page-change listener. Page changes of _pager go to
    /// OnPageSelected(int), while header page changes arrive through the separate PageSelected
    /// event handler.
    /// </summary>
    public class HomePageFragment : BaseFragment, View.IOnClickListener, View.IOnTouchListener, ViewPager.IOnPageChangeListener
    {
        /// <summary>
        /// Header pager with one page per entry of _orgs through OrganizationsAdapter. Its
        /// positions line up with _pageAdapters because both are built from _orgs in the same
        /// order.
        /// </summary>
        protected ViewPager _va;
        protected View _baseView;
        /// <summary>
        /// Main feed pager. OnPageSelected swaps its Adapter to the PageAdapter of the selected
        /// organization.
        /// </summary>
        protected ViewPager _pager;
        protected TabPageIndicator _indicator;
        protected CirclePageIndicator _indicatorHeader;
        protected Application _app;
        /// <summary>
        /// Holds one feed adapter per entry of _orgs, plus a fallback adapter with no organization
        /// when _currentFeedAdapterIdx falls outside the list. Every BuildPages rebuilds it from
        /// scratch.
        /// </summary>
        private IList<PageAdapter> _pageAdapters = new List<PageAdapter>();
        /// <summary>
        /// -1 means no page has been chosen yet, and BuildPages turns it into 0. It survives
        /// recreation through the FeedAdapterIndex bundle key. SoftRefresh, NotifyChange and
        /// OnActivityResult use it directly as an index into _pageAdapters.
        /// </summary>
        protected int _currentFeedAdapterIdx = -1;
        private PageAdapter _currentAdapter;
        private OrganizationsAdapter _orgAdapter;
        protected GestureDetector _gestureListener;
        protected ProgressDialog _progressDialog;
        protected ProgressDialog _progressDialogUpdateImage;
        protected LayoutInflater _inflater;
        /// <summary>
        /// Counts NotifyChange calls since the last reset. The first call after a reset finishes
        /// the loading UI, and later ones only refresh the tab indicator. BuildPages, a deep
        /// SoftRefresh, the refresh menu action and OnDestroy reset it to 0.
        /// </summary>
        protected int _feedNotifyCount;
        /// <summary>
        /// The refresh menu action sets this to block a second refresh. PersonUpdatedEvent,
        /// HandlePersonUploaded and HandleOrganizationsUpdated clear it. While it is set,
        /// BuildPages does not restore the saved organization.
        /// </summary>
        protected bool _refreshInProgress;
        protected bool _allFeedsLoaded;
        protected IMenu _menu;
        /// <summary>
        /// Id of the synthetic organization built by CreateFirstPage. AddExpense compares against
        /// it to leave out the organization extra and expense categories.
        /// </summary>
        public const string FirstPageID = "5707ad0c-c9e2-454e-a8d5-3ebb71fd4a8a";
        protected RelativeLayout _overviewButtonsView;
        /// <summary>
        /// Height in pixels of the header pager. OnCreateView computes it and OnPageSelected
        /// reapplies it.
        /// </summary>
        protected float heightHeader;
        protected bool _addReceiptInProgress;
        /// <summary>
        /// Guards against overlapping feed loads: SoftRefresh and HandlePersonUploaded return early
        /// while it is set.
        /// </summary>
        protected bool _isLoadingFeeds;
        protected bool broadcastProfilePicChanged;
        /// <summary>
        /// Stays false until the first OnResume, which builds the pages. Later resumes only process
        /// pending work.
        /// </summary>
        protected bool _onResumeCalled;
        protected bool _createdFromBundle;
        protected ProgressBar _progressBar;

        protected Color _selected_color = new Android.Graphics.Color(211, 211, 211);
        protected Color _dark_selected_color = new Android.Graphics.Color(195, 195, 195);
        /// <summary>
        /// Static, so all instances share it. OnCreate replaces the literal with the
        /// tab_page_height integer resource, and the value is treated as dp when converted to
        /// pixels.
        /// </summary>
        public static int TabPageHeight = 65;
        protected bool _tabVisible = true;
        protected bool _initialSyncDone;
        protected bool _initialSyncInProgress;
        protected bool _initiatedByNotification;
        protected string _notificationExpenseId;
        protected IList<Organization> _orgs = new List<Organization>();
        /// <summary>
        /// Organization id to select on a resume after the first one. OnResume consumes it and then
        /// clears it.
        /// </summary>
        protected string _orgToSwitchTo;
        /// <summary>
        /// Preference key under which OnPageSelected stores the selected organization id.
        /// BuildPages reads it back to reselect that organization.
        /// </summary>
        protected const string SELECTED_ORG_ID_KEY = "SelectedOrganizationIdKey";
        /// <summary>
        /// Set from the expense report activity result. It lets an Expenses sync with NewCount 0
        /// pass the filter in HandleSynchronized, which then clears it.
        /// </summary>
        protected bool _expenseReportWasSent;
        /// <summary>
        /// Ids returned by a canceled child activity, taken in OnActivityResult. The next OnResume
        /// after the first reopens the matching expense or report and clears the id.
        /// </summary>
        protected string _expenseToReloadAfterDownload;
        protected string _expenseReportToReloadAfterDownload;
        /// <summary>
        /// Network callback that OnCreateView registers on API 21 and later, and OnDestroy
        /// unregisters.
        /// </summary>
        protected NetworkBroadcastReciever _netWorkStatusReciever;

        /// <summary>
        /// Restores the selected page index from a saved bundle and prepares the two blocking
        /// progress dialogs, which the refresh and profile image saving reuse.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            Utilities.WriteLine("HomePageFragment - OnCreate Called");
            base.OnCreate(savedInstanceState);
            _app = Activity.ApplicationContext as Application;

            // _createdFromBundle records that state was restored. The first OnResume clears it
            // after BuildPages.
            if (savedInstanceState != null)
            {
                _currentFeedAdapterIdx = savedInstanceState.GetInt("FeedAdapterIndex", -1);
                _createdFromBundle = true;
            }
            Helpers.CreateGAScreenView(_app.GATracker, "Overview");

            TabPageHeight = Resources.GetInteger(Resource.Integer.tab_page_height);
            _progressDialog = new ProgressDialog(Activity, Application.TheApplication.ProgressDialogTheme);
            _progressDialog.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));
            _progressDialog.Indeterminate = true;
            // The user cannot cancel it, so it stays up until NotifyChange or OnPause dismisses
            // it.
            _progressDialog.SetCancelable(false);

            _progressDialogUpdateImage = new ProgressDialog(Activity, Application.TheApplication.ProgressDialogTheme);
            _progressDialogUpdateImage.SetMessage(StringResourceAccessor.GetString("SAVING"));
            _progressDialogUpdateImage.Indeterminate = true;
            // HandlePersonUploaded or OnPause dismisses this dialog.
            _progressDialogUpdateImage.SetCancelable(false);

            _app.SetTheme(Resource.Style.TorrolixAppTheme);
        }

        /// <summary>
        /// Finds the page whose organization id matches and moves the header pager there with a
        /// smooth scroll. An empty id, or an id with no match, leaves the index unchanged. Example:
        /// with pages for organizations A, B and C and orgId of C, idx is 2, so
        /// _currentFeedAdapterIdx becomes 2.
        /// </summary>
        protected void SwitchToOrg(string orgId)
        {
            if (!string.IsNullOrEmpty(orgId) && _pageAdapters != null)
            {
                List<PageAdapter> pages = _pageAdapters.ToList();
                if (pages != null && _va != null)
                {
                    // The null-conditional operator skips the fallback adapter, whose Organization
                    // is null.
                    int idx = pages.FindIndex(p => p.Organization?.Id == orgId);
                    if ( idx >= 0)
                    {
                        _currentFeedAdapterIdx = idx;
                        _va.SetCurrentItem(_currentFeedAdapterIdx, true);
                    }
                }
            }
            // Reports _currentAdapter to MainActivity as it stands when this runs. This method
            // does not reassign it.
            if (_currentAdapter != null)
            {
                ((MainActivity)Activity).SetCurrentOrg(_currentAdapter.Organization);
            }
        }

        /// <summary>
        /// True while the notification and sync handlers are attached. It prevents subscribing
        /// twice across repeated OnResume calls.
        /// </summary>
        bool _listeningToEvents;

        /// <summary>
        /// The first call builds the pages and checks for a newer release. Later calls only handle
        /// pending work and return before the version check.
        /// </summary>
        public override void OnResume()
        {
            Utilities.WriteLine("HomePageFragment - OnResume Called");
            base.OnResume();

            if (!_listeningToEvents)
            {
                // This listener forwards _pager selections to the tab indicator through
                // OnPageSelected(int).
                _pager.AddOnPageChangeListener(this);
                _app.NewMessageNotification += HandleNewMessageNotification;
                _app.NewOfferNotification += HandleNewOfferNotification;
                _app.NewReceiptNotification += HandleNewReceiptNotification;
                _app.NewExpenseNotification += HandleNewExpenseNotification;
                CoreFacade.Instance.Synchronized += HandleSynchronized;
                _listeningToEvents = true;
            }

            if (_onResumeCalled)
            {

                if (!string.IsNullOrEmpty(_orgToSwitchTo))
                {
                    SwitchToOrg(_orgToSwitchTo);
                    _orgToSwitchTo = null;
                }

                // Each resume handles at most one pending item. An expense id takes precedence,
                // and the report id is checked only when no expense id is pending.
                if (_expenseToReloadAfterDownload != null)
                {
                    ExpenseRecord expense = CoreFacade.Instance.GetExpenseRecord(_expenseToReloadAfterDownload);
                    _expenseToReloadAfterDownload = null;
                    if (expense != null)
                    {
                        // The verification type decides which editor reopens. The checks run in
                        // this order, each branch returns, and anything unmatched opens as a
                        // receipt.
                        if (expense.Verification is CarSpecificationVerification)
                        {
                            ShowCarSpecification(expense);
                            return;
                        }
                        if (expense.Verification is TravelExpenseVerification)
                        {
                            ExpenseCategory category = expense.GetExpenseCategory();
                            // Whether the trip is domestic comes from the expense category when
                            // there is one, and otherwise from the number of specifications.
                            // Example: 2 specifications gives domestic and 3 gives international.
                            // With neither source it stays false.
                            bool isDomestic = false;
                            if (category != null)
                                isDomestic = category.Domestic;
                            else if (expense.TravelExpenseVerification.Specifications != null)
                                isDomestic = (expense.TravelExpenseVerification.Specifications.Count <= 2);

                            ShowTravelExpense(expense, isDomestic);
                            return;
                        }
                        if (expense.Verification is FoodBenefitsSpecificationVerification)
                        {
                            ShowFoodBenefitSpecification(expense);
                            return;
                        }
                        ShowReceiptExpense(expense);
                        return;
                    }
                }
                else if (_expenseReportToReloadAfterDownload != null)
                {
                    // The report id is cleared whether or not the report was found, so a missing
                    // report is not retried on later resumes.
                    if (CoreFacade.Instance.GetExpenseReport(_expenseReportToReloadAfterDownload) != null)
                    {
                        Intent intent = new Intent(Activity, typeof(ExpenseActivityContentActivity));
                        intent.PutExtra("param_exense_report_id", _expenseReportToReloadAfterDownload);
                        // Reads the organization id from _currentAdapter, so a page must already
                        // be current.
                        intent.PutExtra("param_organization_id", _currentAdapter.Organization.Id);
                        StartActivityForResult(intent, Constants.EXPENSE_REPORT_REQUEST_CODE);
                    }
                    _expenseReportToReloadAfterDownload = null;
                }

                // Later resumes stop here, so BuildPages and CheckForUpdatedVersion run only on
                // the first resume of this instance.
                return;
            }
            if (!_onResumeCalled)
            {
                _onResumeCalled = true;
                BuildPages();
                if (_createdFromBundle) _createdFromBundle = false;
            }
            CheckForUpdatedVersion();
        }

        /// <summary>
        /// Routes core sync results. Update events first pass a filter for empty results, then mark
        /// every adapter's feeds stale and dispatch by update type. Upload events are dropped when
        /// they affect no identifiers; otherwise they also mark feeds stale and dispatch by upload
        /// type.
        /// </summary>
        private void HandleSynchronized(object sender, EventArgs e)
        {
            if (e is UpdateFinishedEventArgs)
            {
                UpdateFinishedEventArgs args = e as UpdateFinishedEventArgs;
                // With NewCount 0, only Person updates and Expenses updates after a sent report
                // get through; the two checks together give that result. Example: a Receipts
                // update with NewCount 0 returns at the first check. An Expenses update with
                // _expenseReportWasSent true passes both checks and clears the flag.
                if (args.NewCount == 0)
                {
                    if (args.UpdateType != UpdateType.Person && (args.UpdateType != UpdateType.Expenses || !_expenseReportWasSent))
                    {
                        return; // Im getting floods of update events no need to refresh that often
                    }
                    if (args.UpdateType != UpdateType.Person && !_expenseReportWasSent)
                    {
                        return; // Im getting floods of update events no need to refresh that often
                    }
                    _expenseReportWasSent = false;
                }
                // Feeds are marked stale before dispatch so that the following SoftRefresh or
                // LoadFeeds calls actually reload.
                foreach (PageAdapter p in _pageAdapters)
                {
                    p.FeedsLoaded = false;
                }
                if (args.UpdateType == UpdateType.Person)
                    PersonUpdatedEvent(sender, e);
                else if (args.UpdateType == UpdateType.Organizations)
                    HandleOrganizationsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.ExpenseReports)
                    HandleExpenseReportsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.Receipts)
                    HandleReceiptsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.Expenses)
                    HandleExpenseRecordsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.Notifications)
                    HandleNotificationsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.CardTransactions)
                    HandleCardTransactionsUpdated(sender, e);
                else if (args.UpdateType == UpdateType.ClientApplication && Utilities.LoginInfo.ClientApplication != null)
                {
                    // Counts the person's organizations; the ordering does not change the count.
                    // It hides the header pager and its indicator when the client application
                    // hides organization background images and there is at most one organization.
                    Helpers.SafeRunOnUiThread(Activity, () =>
                    {
                        int Count = 0;
                        if (CoreFacade.Instance.Person != null && CoreFacade.Instance.Person.Organizations != null)
                            Count = CoreFacade.Instance.Person.Organizations.OrderBy(o => o.IsDefault).ToList().Count();
                        if (_indicatorHeader != null)
                            _indicatorHeader.Visibility = (Utilities.LoginInfo.ClientApplication.HiddenOrganizationBackgroundImage && Count <= 1) ? ViewStates.Invisible : ViewStates.Visible;
                        if (_va != null)
                            _va.Visibility = (Utilities.LoginInfo.ClientApplication.HiddenOrganizationBackgroundImage && Count <= 1) ? ViewStates.Gone : ViewStates.Visible;
                    });
                }
            }
            else if (e is UploadFinishedEventArgs)
            {
                UploadFinishedEventArgs args = e as UploadFinishedEventArgs;
                bool success = true;
                // Uploads that touched nothing are ignored completely, without marking feeds
                // stale.
                if (args.AffectedIdentifiers == null || args.AffectedIdentifiers.Count == 0)
                    return;

                foreach (PageAdapter p in _pageAdapters)
                {
                    p.FeedsLoaded = false;
                }
                // success stays true for a successful upload and, for a failed one, becomes
                // whether the device has a network connection. The handlers below run when the
                // upload succeeded or failed while offline, and are skipped for a failure with a
                // connection. Example: Success false with a network present gives success true, so
                // Success || !success is false. ExpenseRecords uploads are handled in every case.
                if (!args.Success)
                    success = Helpers.HasNetworkConnection(Activity);

                if (args.UploadType == UploadType.Person)
                {
                    if (args.Success || !success)
                        HandlePersonUploaded(sender, e);
                }
                else if (args.UploadType == UploadType.ExpenseReports)
                {
                    if (args.Success || !success)
                        HandleExpenseReportsUploaded(sender, e);
                }
                else if (args.UploadType == UploadType.ExpenseRecords)
                {
                    HandleExpenseRecordsUploaded(sender, e);
                }
                else if (args.UploadType == UploadType.Receipts)
                {
                    if (args.Success || !success)
                        HandleReceiptsUploaded(sender, e);
                }
                else if (args.UploadType == UploadType.Notifications)
                {
                    if (args.Success || !success)
                        HandleNotificationsUploaded(sender, e);
                }
                else if (args.UploadType == UploadType.CardTransactions)
                {
                    if (args.Success || !success)
                        HandleCardTransactionsUploaded(sender, e);
                }
            }
        }

        /// <summary>
        /// Calls SoftRefresh with deep false, which resets and reloads nothing. The next load picks
        /// up the staleness that HandleSynchronized already set.
        /// </summary>
        private void HandleCardTransactionsUploaded(object sender, System.EventArgs args)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, false);
                });
            }
            catch { }
        }

        /// <summary>
        /// Deep refresh: it resets the app feeds and reloads the current adapter's feeds if they
        /// are marked not loaded. The empty catch drops exceptions thrown while scheduling the
        /// work.
        /// </summary>
        private void HandleCardTransactionsUpdated(object sender, System.EventArgs args)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleNotificationsUpdated(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleNotificationsUploaded(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, false);
                });
            }
            catch { }
        }

        private void HandleOffersUpdated(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleOffersUploaded(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, false);
                });
            }
            catch { }
        }

        private void HandleReceiptsUpdated(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleExpenseReportsUpdated(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleExpenseRecordsUpdated(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        /// <summary>
        /// Report uploads refresh deeply, unlike card transaction and notification uploads.
        /// </summary>
        private void HandleExpenseReportsUploaded(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleExpenseRecordsUploaded(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        private void HandleReceiptsUploaded(object sender, System.EventArgs e)
        {
            try
            {
                Helpers.SafeRunOnUiThread(Activity, () =>
                {
                    SoftRefresh(false, true);
                });
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread, and a call that arrives while a load is running is dropped. A
        /// deep refresh resets the application's feeds, restarts the NotifyChange count and reloads
        /// only the current adapter, and only if its feeds are marked not loaded.
        /// </summary>
        private void SoftRefresh(bool showProgress = true, bool deep = true)
        {
            Helpers.SafeRunOnUiThread(Activity, async () =>
            {
                if (_isLoadingFeeds)
                    return;

                if (deep)
                {
                    _app.ResetFeeds();
                    _feedNotifyCount = 0;
                    // Indexes by _currentFeedAdapterIdx, so the pages must already be built and
                    // the index must be within _pageAdapters.
                    if (!_pageAdapters[_currentFeedAdapterIdx].FeedsLoaded)
                    {
                        // _isLoadingFeeds is cleared after the await, so refreshes that arrive
                        // during the load are ignored.
                        _isLoadingFeeds = true;
                        await _pageAdapters[_currentFeedAdapterIdx].LoadFeeds();
                        _isLoadingFeeds = false;
                    }
                }
            });
        }

        /// <summary>
        /// New receipt, expense and offer notifications ask for a deep refresh. New messages ask
        /// for the same with showProgress false.
        /// </summary>
        private void HandleNewReceiptNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                SoftRefresh(true, true);
            });
        }

        private void HandleNewExpenseNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                SoftRefresh(true, true);
            });
        }

        private void HandleNewOfferNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                SoftRefresh(true, true);
            });
        }

        private void HandleNewMessageNotification(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                SoftRefresh(false, true);
            });
        }

        /// <summary>
        /// Detaches the handlers that OnResume attached, then dismisses either progress dialog if
        /// it is showing.
        /// </summary>
        public override void OnPause()
        {
            if (_listeningToEvents)
            {
                _app.NewMessageNotification -= HandleNewMessageNotification;
                _app.NewOfferNotification -= HandleNewOfferNotification;
                _app.NewReceiptNotification -= HandleNewReceiptNotification;
                _app.NewExpenseNotification -= HandleNewExpenseNotification;
                CoreFacade.Instance.Synchronized -= HandleSynchronized;
                _listeningToEvents = false;
            }
            base.OnPause();
            if (_progressDialog.IsShowing)
            {
                _progressDialog.Dismiss();
            }
            if (_progressDialogUpdateImage.IsShowing)
            {
                _progressDialogUpdateImage.Dismiss();
            }
        }

        /// <summary>
        /// Repeats the unsubscription for paths that reach detach with handlers still attached. The
        /// flag makes this do nothing when OnPause already ran.
        /// </summary>
        public override void OnDetach()
        {
            if (_listeningToEvents)
            {
                _app.NewMessageNotification -= HandleNewMessageNotification;
                _app.NewOfferNotification -= HandleNewOfferNotification;
                _app.NewReceiptNotification -= HandleNewReceiptNotification;
                _app.NewExpenseNotification -= HandleNewExpenseNotification;
                CoreFacade.Instance.Synchronized -= HandleSynchronized;
                _listeningToEvents = false;
            }
            base.OnDetach();
        }

        /// <summary>
        /// Saves the page index that OnCreate reads back under the same key.
        /// </summary>
        public override void OnSaveInstanceState(Android.OS.Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutInt("FeedAdapterIndex", _currentFeedAdapterIdx);
        }

        /// <summary>
        /// Turns on the options menu so that OnCreateOptionsMenu is called for this fragment.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            HasOptionsMenu = true;
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            _menu = menu;
            inflater.Inflate(Resource.Menu.hometabmenu, menu);
            _menu.FindItem(Resource.Id.action_refresh).SetTitle(StringResourceAccessor.GetString("REFRESH"));
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Inflates the layout and sizes the header pager. It then colors the pagers for dark or
        /// light mode, wires the new receipt and scan buttons, and registers the network callback.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Utilities.WriteLine("HomePageFragment - OnCreate Called");

            _inflater = inflater;
            _baseView = inflater.Inflate(Resource.Layout.TabbedMainLayout, null);
            _baseView.SetOnTouchListener(this);

            var display = ((Android.App.Activity)Activity).WindowManager.DefaultDisplay;
            var size = new Android.Graphics.Point();
            display.GetSize(size);

            // The header is 45 percent of the display width unless the client application hides
            // organization background images, in which case it collapses to 0. Example: a 1080 px
            // wide display gives 486 px.
            if (Utilities.LoginInfo.ClientApplication != null)
            {
                if (Utilities.LoginInfo.ClientApplication.HiddenOrganizationBackgroundImage)
                {
                    heightHeader = 0;
                }
                else
                {
                    heightHeader = size.X * 0.45f;
                }
            }
            else
            {
                heightHeader = size.X * 0.45f;
            }

            _va = _baseView.FindViewById<ViewPager>(Resource.Id.viewheadPager);
            // A width of -1 is MATCH_PARENT.
            _va.LayoutParameters = new LinearLayout.LayoutParams(-1, (int)heightHeader);
            int Count = 0;
            if (CoreFacade.Instance.Person != null)
                Count = CoreFacade.Instance.Person.Organizations.OrderBy(o => o.IsDefault).ToList().Count();

            _indicatorHeader = _baseView.FindViewById<CirclePageIndicator>(Resource.Id.viewheadIndicator);
            _indicatorHeader.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);
            // Uses the same rule as the ClientApplication branch of HandleSynchronized: the
            // indicator is invisible when images are hidden and there is at most one organization.
            // Without client application data, the visibility stays as inflated.
            if (Utilities.LoginInfo.ClientApplication != null)
            {
                if (Utilities.LoginInfo.ClientApplication.HiddenOrganizationBackgroundImage && Count <= 1)
                    _indicatorHeader.Visibility = ViewStates.Invisible;
                else
                    _indicatorHeader.Visibility = ViewStates.Visible;
            }
            // Header page changes drive feed switching through OnPageSelected(object,
            // PageSelectedEventArgs). OnDestroyView removes this handler again.
            _indicatorHeader.PageSelected += OnPageSelected;

            _pager = _baseView.FindViewById<ViewPager>(Resource.Id.vpMainPager);
            _pager.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);
            // Keeps up to four pages on each side of the current one alive, so switching to a
            // nearby tab does not recreate it.
            _pager.OffscreenPageLimit = 4;
            _indicator = _baseView.FindViewById<TabPageIndicator>(Resource.Id.tpiTabHeader);
            _indicator.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);

            _overviewButtonsView = _baseView.FindViewById<RelativeLayout>(Resource.Id.overviewButtonsView);
            Button newreceiptButton = _baseView.FindViewById<Button>(Resource.Id.newReceiptButton);
            newreceiptButton.SetOnClickListener(this);
            newreceiptButton.SetText(StringResourceAccessor.GetString("NEW_RECEIPT"), TextView.BufferType.Normal);
            Drawable d = this.Context.GetDrawable(Resource.Drawable.receipt);
            // The icon size is half the tab height in dp, converted to pixels. With TabPageHeight
            // 65, integer division gives 32 dp.
            int size2 = (int)ScreenMetrics.DpToPixels(TabPageHeight / 2, this.Activity);
            var scaleddrawable = ImageUtils.ScaleDrawable(d,size2,size2);
            newreceiptButton.SetCompoundDrawables(scaleddrawable, null, null, null);
            _baseView.FindViewById<ImageButton>(Resource.Id.btnBarcode).SetOnClickListener(this);
            _baseView.FindViewById<ImageButton>(Resource.Id.btnCListRecognition).SetOnClickListener(this);
            // A height of 0 keeps the overview buttons collapsed, and OnPageSelected applies the
            // same height again.
            _overviewButtonsView.LayoutParameters = new LinearLayout.LayoutParams(-1, 0);

            _progressBar = _baseView.FindViewById<ProgressBar>(Resource.Id.feedProgressBar);
            _progressBar.Visibility = ViewStates.Invisible;

            // NetworkRequest callbacks need API 21. The request matches cellular and Wi-Fi
            // transports.
            if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
            {
                var conn = (Android.Net.ConnectivityManager)Activity.GetSystemService(Android.Content.Context.ConnectivityService);
                if (conn != null)
                {
                    _netWorkStatusReciever = new NetworkBroadcastReciever(Activity, null);
                    conn.RegisterNetworkCallback(new Android.Net.NetworkRequest.Builder()
                        .AddTransportType(Android.Net.TransportType.Cellular)
                        .AddTransportType(Android.Net.TransportType.Wifi)
                        .Build(), _netWorkStatusReciever);
                }
            }

            return _baseView;
        }

        /// <summary>
        /// While still attached, it clears the adapter change listener and disposes the progress
        /// dialog and the pager. It then unregisters the network callback registered in
        /// OnCreateView.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            if (Activity != null)
            {
                if (_pager != null)
                    _pager.AddOnAdapterChangeListener(null);
                _feedNotifyCount = 0;
                _progressDialog?.Dispose();
                _pager?.Dispose();
            }
            if (_netWorkStatusReciever != null)
            {
                var conn = (Android.Net.ConnectivityManager)Activity.GetSystemService(Android.Content.Context.ConnectivityService);
                if (conn != null)
                {
                    conn.UnregisterNetworkCallback(_netWorkStatusReciever);
                }
            }
        }

        /// <summary>
        /// Removes the header PageSelected handler added in OnCreateView, and the event
        /// subscriptions if they are still present.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            if (_indicatorHeader != null)
                _indicatorHeader.PageSelected -= OnPageSelected;
            if (_listeningToEvents)
            {
                _app.NewMessageNotification -= HandleNewMessageNotification;
                _app.NewOfferNotification -= HandleNewOfferNotification;
                _app.NewReceiptNotification -= HandleNewReceiptNotification;
                _app.NewExpenseNotification -= HandleNewExpenseNotification;
                CoreFacade.Instance.Synchronized -= HandleSynchronized;
                _listeningToEvents = false;
            }
            if (_pager != null)
                _pager.AddOnAdapterChangeListener(null);
        }

        /// <summary>
        /// When the fragment is shown again, it restores the title from the selected organization,
        /// or clears it when no page is current. It also resets the activity background.
        /// </summary>
        public override void OnHiddenChanged(bool hidden)
        {
            base.OnHiddenChanged(hidden);
            if (!hidden)
            {
                if (_currentAdapter != null)
                    SetFragmentTitle();
                else
                    SetFragmentTitleText("");

                MainActivity activity = Activity as MainActivity;
                if (activity != null)
                {
                    activity.SetDefaultMainActivityBackgroundColor();
                }
            }
        }

        /// <summary>
        /// Refresh clears the app's feeds and the NotifyChange count, requests several syncs and
        /// shows the blocking dialog. _refreshInProgress stops a second tap from repeating this
        /// until the person or organization results clear the flag.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_refresh && !_refreshInProgress)
            {
                _refreshInProgress = true;
                _app.ResetFeeds();
                _feedNotifyCount = 0;
                CoreFacade.Instance.Sync(65536, true); // Will set feedsloaded to false
                CoreFacade.Instance.Sync(32768, true); // Will set feedsloaded to false
                CoreFacade.Instance.Sync(2048, true);
                CoreFacade.Instance.Sync(16384, true);
                CoreFacade.Instance.Sync(1, true);
                // The first NotifyChange after the reloaded feeds arrive dismisses this dialog, as
                // does OnPause.
                _progressDialog.Show();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Shows the new release alert at most once while CoreFacade.Count stays at 1 or above. The
        /// counter is incremented only when a non-empty version string comes back. Errors from the
        /// version request are swallowed and leave the counter unchanged, so a later instance's
        /// first resume can try again.
        /// </summary>
        internal async void CheckForUpdatedVersion()
        {
            if (CoreFacade.Count < 1)
            {
                try
                {
                    if (!string.IsNullOrEmpty(await CoreFacade.Instance.CurrentVersion()))
                    {
                        new Helpers.Alert(StringResourceAccessor.GetString("NEW_RELEASE_MESSAGE"), StringResourceAccessor.GetString("NEW_RELEASE_AVAILABLE"), Activity, null);
                        CoreFacade.Count++;
                        CoreFacade.Checked = true;
                    }
                }
                catch { }
            }
        }

        public void SetFragmentTitle()
        {
            SetFragmentTitleText(CoreFacade.Instance.CurrentlySelectedOrganization?.Name);
        }

        /// <summary>
        /// Copies the person's profile image URL into LogoUrl and the cover image URL into IconUrl,
        /// clearing either one when absent, then stamps LastUpdated. SingleOrDefault throws if the
        /// person has more than one content item of the same type.
        /// </summary>
        public static void RefreshFirstPage(Organization page)
        {
            Content content = null;
            content = CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.PROFILE_IMAGE);
            if (content != null)
                page.LogoUrl = content.Url;
            else
                page.LogoUrl = null;
            content = CoreFacade.Instance.Person.Content.SingleOrDefault(c => c.Type == Content.AttachmentType.COVER_IMAGE);
            if (content != null)
                page.IconUrl = content.Url;
            else
                page.IconUrl = null;
            page.LastUpdated = DateTime.Now;
        }

        /// <summary>
        /// Builds the synthetic organization identified by FirstPageID, with a localized name and
        /// the person's images.
        /// </summary>
        public static Organization CreateFirstPage()
        {
            Organization f = new Organization { Id = FirstPageID, Name = StringResourceAccessor.GetString("OTHER_EXPENSES") };
            RefreshFirstPage(f);
            return f;
        }

        /// <summary>
        /// Returns an empty string rather than null when no page or organization is current.
        /// </summary>
        public string GetCurrentOrganizationName()
        {
            if (_currentAdapter != null && _currentAdapter.Organization != null)
                return _currentAdapter.Organization.Name;
            return "";

        }

        /// <summary>
        /// Rebuilds both pagers from CoreFacade.Instance.Person. Non-default organizations become
        /// pages, and the default organization is used only when there is no other. It keeps
        /// _isLoadingFeeds set and awaits the first adapter's feeds before reporting the current
        /// organization to MainActivity.
        /// </summary>
        private async void BuildPages()
        {

            _isLoadingFeeds = true;

            _feedNotifyCount = 0;

            // An index restored from the bundle is kept; otherwise the first page is used.
            if (_currentFeedAdapterIdx == -1)
                _currentFeedAdapterIdx = 0;

            _pageAdapters.Clear();
            _orgs.Clear();

            // Removes the header pager's existing child views before a new adapter is set.
            _va.RemoveViews(0, _va.ChildCount);

            Organization defaultOrg = null;
            if (CoreFacade.Instance.Person != null)
            {
                for (int i = 0; i < CoreFacade.Instance.Person.Organizations.Count; i++)
                {
                    if (!CoreFacade.Instance.Person.Organizations[i].IsDefault)
                        _orgs.Add(CoreFacade.Instance.Person.Organizations[i]);
                    else
                        defaultOrg = CoreFacade.Instance.Person.Organizations[i];
                }
            }

            // Example: organizations [Default, A] give _orgs [A], and [Default] alone gives
            // [Default]. With no organizations at all, the warning is shown and its confirmation
            // broadcasts DirectLogOut, while building continues with an empty list.
            if (_orgs.Count() == 0)
            {
                if (defaultOrg != null)
                    _orgs.Add(defaultOrg);
                else
                {
                    new DialogHelper(Activity, null).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("NO_ORG_FOR_USER_LOGGING_OUT"), StringResourceAccessor.GetString("OK"), result =>
                    {
                        // Tell main activity to logoff the user
                        var main = Activity as MainActivity;
                        if (main != null)
                        {
                            // Force logout and go to login activity.
                            Intent message = new Intent("TorrolixFragmentChangeBroadcast");
                            message.PutExtra(Constants.PARAM_FRAGMENT_CHANGE, "DirectLogOut");
                            LocalBroadcastManager.GetInstance(Activity).SendBroadcast(message);
                        }
                    });
                }
            }

            // Build adapters for organizations
            foreach (var org in _orgs)
            {
                Utilities.WriteLine("Building page for organization {0}", org.Name);
                _pageAdapters.Add(new NewsFeedAdapter(ChildFragmentManager, org, _pageAdapters.Count, this));
            }

            // If the index has no matching adapter, a fallback adapter with no organization is
            // appended. Example: an empty _orgs with index 0 gives 0 > 0 as false, so the fallback
            // becomes page 0.
            if (_pageAdapters.Count() > _currentFeedAdapterIdx)
                _indicator.SetViewPager(_pager);
            else
            {
                _currentAdapter = new NewsFeedAdapter(ChildFragmentManager, null, _pageAdapters.Count(), this);
                _pageAdapters.Add(_currentAdapter);
                _indicator.SetViewPager(_pager);
            }

            // The header pager shows _orgs, so its positions line up with the adapters built from
            // the same list.
            _orgAdapter = new OrganizationsAdapter(ChildFragmentManager, _orgs);
            _va.Adapter = _orgAdapter;

            _va.SetCurrentItem(_currentFeedAdapterIdx, true);
            _indicatorHeader.NotifyDataSetChanged();
            _indicatorHeader.SetViewPager(_va);
            // During a user refresh, the header indicator goes back to the first page instead of
            // restoring the saved organization.
            if (!_refreshInProgress)
            {
                var selectedOrgId = ApplicationPreferencesFactory.Preferences(Activity).GetString(SELECTED_ORG_ID_KEY);
                if (!string.IsNullOrEmpty(selectedOrgId))
                {
                    SwitchToOrg(selectedOrgId);
                }
            }
            else
            {
                _indicatorHeader.CurrentItem = 0;
            }

            // Only the first adapter is loaded here. Other pages load when selected, in
            // OnPageSelected.
            await _pageAdapters[0].LoadFeeds();
            _isLoadingFeeds = false;
            if (Activity != null && _currentAdapter != null && _currentAdapter.Organization != null)
                ((MainActivity)Activity).SetCurrentOrg(_currentAdapter.Organization);
        }

        /// <summary>
        /// The feed refresh button only logs, and the new receipt button opens the receipt flow.
        /// </summary>
        public void OnClick(View v)
        {
            if (v.Id == Resource.Id.feedRefreshButton)
            {
                Utilities.WriteLine("Refresh in progress");
            }
            else if (v.Id == Resource.Id.newReceiptButton)
            {
                AddExpense(VerificationType.RECEIPT);
            }
        }

        /// <summary>
        /// Starts a new expense for the current organization with request code 25. RECEIPT opens
        /// ReceiptActivity marked as new and editable. Other types open the category list only when
        /// the organization uses expense categories and is not the synthetic first page.
        /// </summary>
        private void AddExpense(VerificationType verType = VerificationType.NONE)
        {
            if (_currentAdapter == null)
                return;

            _addReceiptInProgress = true;
            bool isFirstPage = _currentAdapter.Organization.Id == FirstPageID;
            bool expenseCategoriesEnabled = (!isFirstPage && _currentAdapter.Organization.UsesExpenseCategories);

            Intent intent = null;
            if (verType == VerificationType.RECEIPT)
            {
                intent = new Intent(Activity, typeof(ReceiptActivity));
                intent.PutExtra(Constants.PARAM_RECEIPT_IS_NEW, true);
                intent.PutExtra("param_readonly", false);
            }
            else if (verType != VerificationType.NONE && expenseCategoriesEnabled)
            {
                intent = new Intent(Activity, typeof(ExpenseCategoryListActivity));
                intent.PutExtra(Constants.PARAM_VERIFICATION_TYPE, (int)verType);
            }

            // The synthetic first page sends no organization id.
            if (!isFirstPage)
                intent.PutExtra(Constants.PARAM_ORGANIZATION_ID, _currentAdapter.Organization.Id);

            StartActivityForResult(intent, 25);
        }

        public override void OnAttach(Android.Content.Context context)
        {
            base.OnAttach(context);
        }

        /// <summary>
        /// Handles results of the child activities. A canceled result that carries data can hold
        /// ids to reopen after a download, which OnResume acts on. Scan results request syncs, and
        /// expense report results show a toast and sync when the report was sent. Expense record
        /// results reload feeds, and other codes go to the base class.
        /// </summary>
        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            Helpers.LogMemoryInfo();
            if (resultCode == (int)Result.Canceled && data != null)
            {
                _expenseToReloadAfterDownload = data.GetStringExtra("param_reload_expenseid_after_download");
                _expenseReportToReloadAfterDownload = data.GetStringExtra("param_reload_reportid_after_download");
            }
            // Clears the shared report that ShowCarSpecification, ShowTravelExpense and
            // ShowReceiptExpense set before starting their activities.
            Application.TheApplication.ExpenseReport = null;
            if (requestCode == Constants.START_SCAN_RECEIPT_REQUEST_CODE ||
                requestCode == Constants.EXPENSE_REPORT_REQUEST_CODE ||
                requestCode == Constants.EXPENSE_RECORD_REQUEST_CODE)
            {
                if (requestCode == Constants.START_SCAN_RECEIPT_REQUEST_CODE)
                {
                    CoreFacade.Instance.Sync(64);
                    CoreFacade.Instance.Sync(32);
                }
                else if (requestCode == Constants.EXPENSE_REPORT_REQUEST_CODE)
                {
                    if (resultCode == (int)Result.Ok && data != null)
                    {
                        // Sets the flag that lets the following empty Expenses sync pass through
                        // HandleSynchronized.
                        _expenseReportWasSent = data.GetBooleanExtra(Constants.PARAM_EXPENSE_REPORT_SENT, false);
                        if (_expenseReportWasSent)
                        {
                            Toast.MakeText(Activity, StringResourceAccessor.GetString("REPORT_HAS_BEEN_SENT"), ToastLength.Short).Show();
                            CoreFacade.Instance.Sync(8192, true);
                        }
                    }
                    else
                        SoftRefresh(true, true);
                }
                else if (requestCode == Constants.EXPENSE_RECORD_REQUEST_CODE)
                {
                    if (resultCode == (int)Result.Ok)
                    {
                        _currentAdapter.FeedsLoaded = false;
                        SoftRefresh(true, true);
                    }
                }
            }
            else
                base.OnActivityResult(requestCode, resultCode, data);
            _addReceiptInProgress = false;
            var sentExpenseReport = false;
            // Example: request code 28 with the sent extra set to true refreshes, even though 28
            // is not in the list below.
            if (requestCode == 28)
            {
                if (data != null)
                {
                    sentExpenseReport = data.GetBooleanExtra(Constants.PARAM_EXPENSE_REPORT_SENT, false);
                }
            }
            // Codes 2 and 26 are the ones ShowReceiptExpense and ShowCarSpecification use.
            // Together with the travel expense code, an OK result marks the current page stale and
            // refreshes deeply. The try block guards the indexing when the list does not contain
            // the index.
            if (resultCode == (int)Result.Ok &&
                (requestCode == 2 ||
                 requestCode == 26 ||
                 requestCode == Constants.TRAVEL_EXPENSE_REQUEST_CODE || sentExpenseReport))
            {
                try
                {
                    _pageAdapters[_currentFeedAdapterIdx].FeedsLoaded = false;
                }
                catch (Exception) { }
                SoftRefresh(true, true);
            }
        }

        /// <summary>
        /// Invisible rather than Gone, so the layout keeps the bar's space.
        /// </summary>
        public void ShowFeedProgressBar(bool show)
        {
            _progressBar.Visibility = (show ? ViewStates.Visible : ViewStates.Invisible);
        }

        /// <summary>
        /// Called back by a PageAdapter when its data changes. The first call after a counter reset
        /// dismisses the loading dialog, makes the adapter at _currentFeedAdapterIdx current,
        /// publishes its organization and syncs the header indicator. Later calls only refresh the
        /// tab indicator. The title views are refreshed every time, and exceptions are logged
        /// rather than thrown.
        /// </summary>
        public void NotifyChange(PageAdapter adapter)
        {
            try
            {
                // Pre-increment: with the counter at 0, this call sees 1 and takes the first
                // branch, and the next call sees 2.
                if (++_feedNotifyCount == 1)
                {
                    if (CompatActivity != null)
                    {
                        Helpers.SafeRunOnUiThread(CompatActivity, () =>
                        {
                            if (_progressDialog.IsShowing)
                            {
                                _progressDialog.Dismiss();
                            }
                            _currentAdapter = _pageAdapters[_currentFeedAdapterIdx];
                            CoreFacade.Instance.CurrentlySelectedOrganization = _currentAdapter.Organization;
                            ((MainActivity)CompatActivity).SetCurrentOrg(_currentAdapter.Organization);
                            Utilities.WriteLine("All feeds are loaded and number of feeds for first org is: {0}", _currentAdapter.Count);
                            _indicatorHeader.OnPageSelected(_currentFeedAdapterIdx);

                            // Ends the loading state started by BuildPages or a refresh.
                            _isLoadingFeeds = false;
                        });
                    }
                }
                else
                {
                    Helpers.SafeRunOnUiThread(Activity, () =>
                    {
                        _indicator.NotifyDataSetChanged();
                    });
                }
                CreateCustomTitleView();
                SetFragmentTitle();
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("NotifyChange exception {0} - {1}", ex.Message, this.Activity);
            }
        }

        /// <summary>
        /// After a person upload, closes the image saving dialog. If a profile picture change is
        /// pending, it broadcasts that synchronously instead of reloading. Otherwise it reloads the
        /// current adapter if stale, unless a load is already running, and clears the refresh flag.
        /// </summary>
        private void HandlePersonUploaded(object sender, System.EventArgs e)
        {
            Helpers.SafeRunOnUiThread(Activity, async () =>
            {
                if (_progressDialogUpdateImage.IsShowing)
                {
                    _progressDialogUpdateImage.Dismiss();
                }
                if (broadcastProfilePicChanged)
                {
                    broadcastProfilePicChanged = false;
                    Intent message = new Intent(Constants.BROADCAST_PROFILE_PICTURES_UPDATE);
                    message.PutExtra(Constants.PARAM_SIGNAL_PROFILE_PIC_CHANGED, true);
                    LocalBroadcastManager.GetInstance(Activity).SendBroadcastSync(message);
                }
                else
                {
                    if (_isLoadingFeeds)
                        return;

                    if (!_currentAdapter.FeedsLoaded)
                    {
                        await _currentAdapter.LoadFeeds();
                    }
                    _isLoadingFeeds = false;
                    _refreshInProgress = false;
                }
            });
        }

        /// <summary>
        /// Reloads the current adapter when new organizations arrived or a user refresh is waiting,
        /// and clears both loading flags afterwards.
        /// </summary>
        private void HandleOrganizationsUpdated(object sender, System.EventArgs e)
        {
            if (e is UpdateFinishedEventArgs)
            {
                if ((e as UpdateFinishedEventArgs).NewCount > 0 || _refreshInProgress)
                {
                    Helpers.SafeRunOnUiThread(Activity, async () =>
                    {
                        await _currentAdapter.LoadFeeds();
                        _isLoadingFeeds = false;
                        _refreshInProgress = false;
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds every page when the person changed, or when a user refresh asked for it.
        /// </summary>
        private void PersonUpdatedEvent(object sender, System.EventArgs args)
        {
            if (args is UpdateFinishedEventArgs && (args as UpdateFinishedEventArgs).NewCount == 0 && !_refreshInProgress)
                return; // Im getting floods of update events no need to refresh that often
            
            RefreshPages();
            _refreshInProgress = false;
        }

        /// <summary>
        /// BuildPages touches views, so it is posted to the UI thread.
        /// </summary>
        private void RefreshPages()
        {
            Helpers.SafeRunOnUiThread(Activity, () =>
            {
                BuildPages();
            });
        }

        /// <summary>
        /// Without a gesture detector, every touch is reported as consumed.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            if (_gestureListener != null)
                return _gestureListener.OnTouchEvent(e);
            else return true;
        }

        public void OnPageScrollStateChanged(int state)
        {
        }

        public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
        {
        }

        /// <summary>
        /// Page changes of the main feed pager are forwarded to the tab indicator so its selected
        /// tab follows swipes.
        /// </summary>
        public void OnPageSelected(int position)
        {
            _indicator.OnPageSelected(position);
        }

        /// <summary>
        /// Handles a header page change. It makes the matching adapter current, publishes its
        /// organization and puts that adapter into the main pager, loading its feeds first if
        /// stale. It then saves the organization id and resizes the header, buttons and tab strip.
        /// args.Position indexes _pageAdapters directly, which relies on the header and adapter
        /// lists sharing the same order. Exceptions are logged.
        /// </summary>
        public async void OnPageSelected(object sender, PageSelectedEventArgs args)
        {
            try
            {
                if (_pageAdapters == null)
                    return;

                _currentAdapter = _pageAdapters[args.Position];
                if (_currentAdapter.Organization != null)
                {
                    CoreFacade.Instance.CurrentlySelectedOrganization = _currentAdapter.Organization;
                    ((MainActivity)CompatActivity).SetCurrentOrg(_currentAdapter.Organization);
                }

                if (_currentAdapter == null || _pager == null)
                    return;

                if (!_currentAdapter.FeedsLoaded)
                {
                    // The adapter is attached before the load is awaited, so the pager shows it
                    // while the feeds arrive.
                    _pager.Adapter = _currentAdapter;
                    await _currentAdapter.LoadFeeds();
                    _isLoadingFeeds = false;
                }
                else
                {
                    _pager.Adapter = _currentAdapter;
                }

                if (_currentAdapter != null && _currentAdapter.Organization != null)
                {
                    // BuildPages reads this key to restore the selection after a rebuild.
                    ApplicationPreferencesFactory.Preferences(Activity).PutString(SELECTED_ORG_ID_KEY, _currentAdapter.Organization.Id).Apply();
                }

                _pager.Adapter.NotifyDataSetChanged();
                // The index is updated only after the adapter swap, so an exception above leaves
                // the previous index in place.
                _currentFeedAdapterIdx = args.Position;

                if (_currentAdapter.Organization != null)
                {
                    if (this.IsVisible)
                        SetFragmentTitle();

                    _va.LayoutParameters = new LinearLayout.LayoutParams(-1, (int)heightHeader);

                    _overviewButtonsView.LayoutParameters = new LinearLayout.LayoutParams(-1, 0);
                    // The tab strip height is TabPageHeight dp converted to pixels for this
                    // activity.
                    _indicator.LayoutParameters = new LinearLayout.LayoutParams(-1, (int)ScreenMetrics.DpToPixels(TabPageHeight, Activity));
                }

                _indicator.NotifyDataSetChanged();
                Helpers.LogMemoryInfo();
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("OnPageSelected got exception {0} - {1}", ex.Message, Activity);
            }
        }

        /// <summary>
        /// Builds a background that paints _selected_color only in the pressed state; other states
        /// get no drawable.
        /// </summary>
        private StateListDrawable GetStateListDrawable()
        {
            StateListDrawable states = new StateListDrawable();
            states.AddState(new int[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(_selected_color));
            return states;
        }

        /// <summary>
        /// Dark mode variant of the same pressed-only background, using _dark_selected_color.
        /// </summary>
        private StateListDrawable GetDarkStateListDrawable()
        {
            StateListDrawable states = new StateListDrawable();
            states.AddState(new int[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(_dark_selected_color));
            return states;
        }

        public Application Application { get => _app; set => _app = value; }

        /// <summary>
        /// Opens the mileage editor for an existing record, editable, with request code 26. The
        /// shared Receipt is cleared and ExpenseReport is set to the record's report for the child
        /// activity. OnActivityResult clears ExpenseReport again.
        /// </summary>
        private void ShowCarSpecification(ExpenseRecord record)
        {
            Intent intent = new Intent(Activity, typeof(MileageActivity));
            ExpenseReport report = CoreFacade.Instance.GetExpenseReport(record.ExpenseReportId);

            intent.PutExtra(Constants.PARAM_EXPENSE_RECORD_ID, record.Id);
            intent.PutExtra(Constants.PARAM_ORGANIZATION_ID, record.OrganizationId);
            intent.PutExtra("param_stay_readonly", false);
            Application.TheApplication.Receipt = null;
            Application.TheApplication.ExpenseReport = report;
            StartActivityForResult(intent, 26);
        }

        /// <summary>
        /// Picks the domestic or international allowance editor and starts it with the travel
        /// expense request code, sharing the report in the same way.
        /// </summary>
        private void ShowTravelExpense(ExpenseRecord record, bool domestic)
        {
            ExpenseReport report = CoreFacade.Instance.GetExpenseReport(record.ExpenseReportId);
            Intent intent;
            if (domestic)
            {
                intent = new Intent(Activity, typeof(SubsistenceAllowanceActivity));
            }
            else
            {
                intent = new Intent(Activity, typeof(SubsistenceAllowanceInternationalActivity));
            }

            intent.PutExtra(Constants.PARAM_EXPENSE_RECORD_ID, record.Id);
            intent.PutExtra(Constants.PARAM_ORGANIZATION_ID, record.OrganizationId);
            intent.PutExtra("param_stay_readonly", false);
            Application.TheApplication.Receipt = null;
            Application.TheApplication.ExpenseReport = report;
            StartActivityForResult(intent, Constants.TRAVEL_EXPENSE_REQUEST_CODE);
        }

        /// <summary>
        /// Reopens a receipt expense with request code 2, which OnActivityResult treats as a reason
        /// to refresh after an OK result.
        /// </summary>
        private void ShowReceiptExpense(ExpenseRecord record)
        {
            ExpenseReport report = CoreFacade.Instance.GetExpenseReport(record.ExpenseReportId);
            Intent intent = new Intent(Activity, typeof(ReceiptActivity));
            intent.PutExtra(Constants.PARAM_EXPENSE_RECORD_ID, record.Id);
            intent.PutExtra(Constants.PARAM_ORGANIZATION_ID, record.OrganizationId);
            intent.PutExtra("param_stay_readonly", false);
            Application.TheApplication.Receipt = null;
            Application.TheApplication.ExpenseReport = report;
            StartActivityForResult(intent, 2);
        }

        /// <summary>
        /// Opens the food benefit page in a web view, with the record and organization ids in the
        /// query passed through Utilities.UriWithAuthToken and caching turned off. ParentFragment
        /// starts it without a result, so this fragment's OnActivityResult does not receive its
        /// result.
        /// </summary>
        private void ShowFoodBenefitSpecification(ExpenseRecord record) {
            Intent intent = new Intent(Activity, typeof(WebViewActivity));
            intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(core.Constants.FOOD_BENEFIT_URL + "?id=" + record.Id + "&organizationId=" + record.OrganizationId));
            intent.PutExtra(Constants.PARAM_WEBVIEW_USE_CACHE,false);
            intent.PutExtra(Constants.PARAM_WEBVIEW_TITLE, StringResourceAccessor.GetString("EDIT_FOOD_BENEFIT"));
            ParentFragment.StartActivity(intent);
        }
    }
}

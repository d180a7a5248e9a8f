/*
 * An Android activity that edits one expense report, working through the core's
 * ExpenseReportTransaction. OnCreate takes the organization id and report id either from the
 * launching intent or from a saved bundle, and opens or resumes the transaction. It then calls
 * BuildUI and PopulateViewData, sets up the floating action button (FAB) menu and subscribes to
 * core synchronization. The FAB menu starts other activities with organization, account and
 * category ids as intent extras, and passes the current report through
 * Application.TheApplication.ExpenseReport. DispatchTouchEvent shows or hides the FAB by swipe
 * direction, and the include-all handler moves every excluded expense into the report and
 * refreshes both expense tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using ZXing;
using Environment = Android.OS.Environment;
using Math = System.Math;
using String = System.String;
using CoreFacade = com.torrolix.mobile.core.CoreFacade;
using Notification = Android.App.Notification;
using StringResourceAccessor = com.torrolix.mobile.resources.StringResourceAccessor;
using Uri = Android.Net.Uri;
using ValidateResponse = com.torrolix.mobile.core.BL.ValidateResponse;

using ActivityCompat = Android.Support.V4.App.ActivityCompat;
using FL_WK_DroidLayout;

namespace com.torrolix.mobile.droid {
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait, WindowSoftInputMode = Android.Views.SoftInput.AdjustResize | Android.Views.SoftInput.StateHidden)]
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity, Android.Views.View.IOnClickListener, IJintScriptCallback, Android.Widget.AdapterView.IOnItemClickListener, Android.Views.View.IOnTouchListener {

        /// <summary>
        /// SUMMARY_VIEW_ID and EXPENSES_HEADER_VIEW_ID hold the same layout resource value, as do
        /// NAME_VIEW_ID and COMMENT_VIEW_ID, so these pairs cannot be told apart by value alone.
        /// </summary>
        protected const int SUMMARY_VIEW_ID = Resource.Layout.list_item_section_header;
        protected const int NAME_VIEW_ID = Resource.Layout.name_comment_view;
        protected const int COMMENT_VIEW_ID = Resource.Layout.name_comment_view;
        protected const int TOTAL_AMOUNT_VIEW_ID = Resource.Layout.list_item_float_edit;
        protected const int SAVE_VIEW_ID = 100;
        protected const int SAVE_AND_SEND_VIEW_ID = 101;
        protected const int PREVIEW_VIEW_ID = 102;
        protected const int NEWEXPENSE_VIEW_ID = 103;
        protected const int PREVIEW_MESSAGE_HISTORY_VIEW_ID = 102;

        protected const int RECIPIENTS_VIEW_ID = -1;
        protected const int EXPENSES_HEADER_VIEW_ID = Resource.Layout.list_item_section_header;
        protected const int VIEW_INDEX_START = 0;

        /// <summary>
        /// Starts at VIEW_INDEX_START, which is 0.
        /// </summary>
        protected int _current_view_index = VIEW_INDEX_START;

        protected ScrollView _scrollView = null;
        protected LinearLayout _root = null;

        protected View _excludedExpensesHeaderView = null;

        protected TextView _saveButton;
        protected LinearLayout _lloSaveButton;

        protected TextView _saveAndSendButton;
        protected LinearLayout _lloSaveAndSendButton;

        protected LinearLayout _lloPreviewButton;
        protected TextView _previewButton;

        protected LinearLayout _lloNewExpenseButton;

        protected LinearLayout _lloPreviewMessageHistoryButton;
        protected TextView _previewMessageHistoryButton;

        protected ProgressDialog _progressDialogSave;
        protected ProgressDialog _progressDialogValidate;
        protected ProgressDialog _progressDialogInitTransaction;

        protected Android.Support.Design.Widget.TextInputLayout _etName;
        protected Android.Support.Design.Widget.TextInputLayout _etComment;
        protected FloatLabeledEditText _etTotalAmount;

        protected List<View> _views = new List<View>();

        /// <summary>
        /// Filled by InitializeRecipients on a fresh start; on recreation it is replaced by
        /// deserializing the "Recipients" string from the bundle.
        /// </summary>
        List<Recipient> _recipients = new List<Recipient>();

        TableLayout.LayoutParams _lpTableLayoutFullWidth = new TableLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        TableRow.LayoutParams _lpTableRowFullWidth =
            new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        private TableLayout _recipientsTableLayout;
        private TableLayout _includedExpensesTableLayout;
        protected Button _btnIncludeAll;

        private TableLayout _excludedExpensesTableLayout;
        protected Button _btnExcludeAll;

        protected bool _readonly = false;

        protected string _name = "";
        protected string _comment = "";
        protected bool _showEmail = true;


        protected int _unique_recipient_id = 0;

        protected Tag _currentTag = null;

        private FloatingActionButton _addRecipientsbutton;
        private IMenu _menu;

        /// <summary>
        /// Created near the end of OnCreate, where each synchronized data category is mapped to its
        /// own handler method on this activity.
        /// </summary>
        protected SynchronizedHelper _syncHelper;

        protected bool _newExpense;
        protected string _organizationId = null;

        /// <summary>
        /// Restored from the "IsDirty" bundle key, which defaults to false when the key is absent.
        /// </summary>
        protected bool _isDirty = false;



        private bool _isQuitting;
        /// <summary>
        /// Set to true only when OnCreate did not restore from a bundle.
        /// </summary>
        protected bool _activityStarted = false;

        protected bool _hasChanged;

        /// <summary>
        /// Comes from the intent extra, from the bundle, or, for a new report, from the id returned
        /// by InitTransactionAsync.
        /// </summary>
        protected string _reportId;

        protected bool _disableDispatch = false;

        protected FloatingActionButton _fab_button;
        /// <summary>
        /// Both animations are loaded once in SetupFABMenu; PlayAnimation cancels one before
        /// starting the other.
        /// </summary>
        protected Animation _fab_show_animation;
        protected Animation _fab_hide_animation;

        private int _spinnerSelectionCostCenter = -1;
        private int _spinnerSelectionProject = -1;

        protected int _lastScrollXPosition = 0;

        private bool _usesCostCenters = false;
        private bool _usesProjects = false;
        private List<Project> _projects = null;
        private List<CostCenter> _costCenters = null;
        private readonly Hashtable _customViews = new Hashtable();

        Android.Support.Design.Widget.TextInputLayout _tilCostCenter = null;
        Android.Support.Design.Widget.TextInputLayout _tilProject = null;

        View _costCenterView = null;
        View _projectView = null;

        Drawable _costCenterDeleteImage = null;
        Drawable _projectDeleteImage = null;
        private IList<CustomFieldDefinition> _definitions;

        protected ProgressDialog _progressDialogPreview;
        /// <summary>
        /// These two flags are passed to every InitTransactionAsync call. In the new-report path
        /// the report is marked dirty when the first flag is true.
        /// </summary>
        protected bool _keepNewObjectsInMemory = false;
        protected bool _keepUpdatesInMemory = false;

        protected bool _expenseWasReverted = false;
        private bool _doRedrawUIOnUpdate = true;

        /// <summary>
        /// Set when OnCreate receives a non-null bundle; it stops _activityStarted from being set.
        /// </summary>
        protected bool _restoredFromBundle = false;

        protected int _oldScrollY = 0;

        /// <summary>
        /// Recorded on ACTION_DOWN. Only the Y value is used, to measure the vertical swipe when
        /// the finger lifts.
        /// </summary>
        protected float _downX;
        protected float _downY;
        protected bool _expenseActivityStarted = false;

        public bool HasErrorMessage = false;

        IList<ValidateResponse> validateReport;

        protected ExpenseRecord _exlcudedExpenseRecord = null;

        ~ExpenseActivityContentActivity() {
        }

        /// <summary>
        /// Treats a vertical movement of more than 100 px between down and up as a swipe. Example:
        /// down at y=500 and up at y=350 gives deltaY=150, so the FAB is hidden. Down at 300 and up
        /// at 450 gives -150, so it is shown. Down at 300 and up at 380 gives -80, so nothing
        /// changes. Every branch still passes the event to the base, so child views get their
        /// touches as usual.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e) {

            switch (e.Action) {
                case MotionEventActions.Down:
                    _downX = e.GetX();
                    _downY = e.GetY();
                    break;

                case MotionEventActions.Up:
                    float upY = e.GetY();
                    float deltaY = _downY - upY;

                    if (Math.Abs(deltaY) > 100) {
                        // top or down
                        if (deltaY < 0) {
                            ShowFAB(true);
                            return base.DispatchTouchEvent(e);
                        }
                        if (deltaY > 0) {
                            ShowFAB(false);
                            return base.DispatchTouchEvent(e);
                        }
                    }

                    break;
                default:
                    break;
            }

            return base.DispatchTouchEvent(e);
        }

        /// <summary>
        /// Because this is async void, the Android lifecycle moves on while the awaits below are
        /// pending. Code after the first await runs later on the UI thread, and any early return
        /// leaves the activity finishing.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            // Leaves at once when the app has already seen an unauthentication event, before any
            // subscription, theme or layout work.
            if (Application.TheApplication.GotUnAuthenticationEvent) {
                Finish();
                return;
            }

            Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

            // On a fresh start the organization id comes from the intent; on recreation it is read
            // from the bundle under the same key.
            if (savedInstanceState == null) {
                _organizationId = Intent.GetStringExtra("param_organization_id");
            } else {
                _organizationId = savedInstanceState.GetString("param_organization_id");
            }

            // The organization fetched here supplies the accent colour for theming and branding,
            // and the id and service categories used by the FAB menu.
            pk = CoreFacade.Instance.GetOrganization(_organizationId);

            // SetTheme must run before SetContentView, or the inflated views will not use it. The
            // fallback theme applies when there is no accent colour, when the SDK is below 21, or
            // when the theme colour string minus its first three characters differs from the
            // accent colour minus its first character. Example: "#FF1E88E5" becomes "1E88E5", and
            // "#1E88E5" becomes "1E88E5", so they match and no fallback is set.
            if (string.IsNullOrEmpty(pk.AccentColor) || Resources.GetString(Resource.String.AppTheme_Color).Substring(3) != pk.AccentColor.Substring(1) || (int)Build.VERSION.SdkInt < 21) {
                SetTheme(Resource.Style.SparaKvittot_Theme7_Back);
            }

            this.SetContentView(Resource.Layout.expenses_activity_adapter);

            _fab_button = FindViewById<FloatingActionButton>(Resource.Id.fab_button);
            // The FAB stays hidden until SetupFABMenu decides whether this report may show it.
            _fab_button.Visibility = ViewStates.Gone;

            _root = FindViewById<LinearLayout>(Resource.Id.expense_root);

            _scrollView = FindViewById<ScrollView>(Resource.Id.expense_scrollview);

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // All four dialogs are indeterminate and cannot be cancelled.
            // _progressDialogInitTransaction has its message changed for include-all and reset to
            // LOADING afterwards.
            _progressDialogPreview = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDialogPreview.SetMessage(StringResourceAccessor.GetString("UPLOADING_DATA"));
            _progressDialogPreview.Indeterminate = true;
            _progressDialogPreview.SetCancelable(false);

            _progressDialogSave = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDialogSave.SetMessage(StringResourceAccessor.GetString("SAVING"));
            _progressDialogSave.Indeterminate = true;
            _progressDialogSave.SetCancelable(false);

            _progressDialogValidate = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDialogValidate.SetMessage(StringResourceAccessor.GetString("VALIDATES_DATA"));
            _progressDialogValidate.Indeterminate = true;
            _progressDialogValidate.SetCancelable(false);

            _progressDialogInitTransaction = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("LOADING"));
            _progressDialogInitTransaction.Indeterminate = true;
            _progressDialogInitTransaction.SetCancelable(false);

            // On a fresh start the report id, the new-report flag and the name all come from the
            // intent.
            if (savedInstanceState == null) {
                _reportId = Intent.GetStringExtra("param_exense_report_id");
                _newExpense = Intent.GetBooleanExtra("param_new_expense", false);
                _name = Intent.GetStringExtra("param_exense_report_name");
            } else {
                // If the core no longer holds an open transaction, one is reopened for the saved
                // report id. OnRestoreInstanceState is then applied to that newly opened
                // transaction. When a transaction is still open, both steps are skipped.
                _restoredFromBundle = true;
                _reportId = savedInstanceState.GetString("param_exense_report_id");
                if (!CoreFacade.Instance.ExpenseReportTransaction.InTransaction) {
                    await InitTransactionAsync(_reportId, _keepNewObjectsInMemory, _keepUpdatesInMemory);
                    InvalidateOptionsMenu();
                    CoreFacade.Instance.ExpenseReportTransaction.OnRestoreInstanceState(savedInstanceState);
                }
                // Name and comment are read back through GetName and GetComment rather than from
                // the bundle.
                _name = GetName();
                _comment = GetComment();
                _newExpense = savedInstanceState.GetBoolean("param_new_expense");
                _isDirty = savedInstanceState.GetBoolean("IsDirty", false);
                _readonly = savedInstanceState.GetBoolean("Readonly");
                _expenseWasReverted = savedInstanceState.GetBoolean("ExpenseReverted", false);
                var reportString = savedInstanceState.GetString("Report");
                var recipientsString = savedInstanceState.GetString("Recipients", "");
                // Recipients are restored from their serialized string; a missing key yields the
                // empty-string default.
                _recipients = com.torrolix.mobile.core.SAL.Helpers.deserialize<List<Recipient>>(recipientsString);
            }

            // Runs for both fresh and restored starts, before any report loading.
            CheckAndUpdateCostCenterAndProjects();


            // Existing-report path. If the report cannot be fetched, the activity returns
            // Canceled, finishes and closes the transaction.
            if (!string.IsNullOrEmpty(_reportId)) {
                var baseExpenseReport = await Helpers.GetExpenseReportAsync(SupportFragmentManager, this, _reportId);

                if (baseExpenseReport == null) {
                    SetResult(Android.App.Result.Canceled);
                    Finish();
                    CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                    return;
                }
                // On a fresh start the transaction opens only after the report is known to exist;
                // the restore branch above has already handled it.
                if (savedInstanceState == null) {
                    await InitTransactionAsync(_reportId, _keepNewObjectsInMemory, _keepUpdatesInMemory);
                    InvalidateOptionsMenu();
                }

                // Name, comment, recipients and the UI build run here only on a fresh start. On
                // recreation only _showEmail is recomputed in this branch.
                if (CoreFacade.Instance.ExpenseReportTransaction.Report != null) {
                    if (savedInstanceState == null) {
                        _name = GetName();
                        _comment = GetComment();
                        InitializeRecipients();
                    }
                    _showEmail = ShowEmail();

                    if (savedInstanceState == null) {
                        BuildUI();
                        PopulateViewData();
                    }
                } else {
                    SetResult(Android.App.Result.Canceled);
                    Finish();
                    return;
                }
            } else {
                // New-report path: this InitTransactionAsync overload takes the organization and
                // name and returns the new report's id. With neither a report id nor the new flag,
                // the activity returns Canceled.
                if (_newExpense) {
                    if (savedInstanceState == null) {
                        _reportId = await InitTransactionAsync(_organizationId, _name, _keepNewObjectsInMemory, _keepUpdatesInMemory);
                        InvalidateOptionsMenu();
                        if (_keepNewObjectsInMemory || _keepNewObjectsInMemory)
                            SetDirty(true);
                    }
                    // Unlike the existing-report path, these calls also run on recreation, and
                    // EnableDisableViews follows them.
                    InitializeRecipients();
                    _showEmail = ShowEmail();
                    BuildUI();
                    PopulateViewData();
                    EnableDisableViews();
                } else {
                    SetResult(Android.App.Result.Canceled);
                    Finish();
                    return;
                }
            }

            // SetupFABMenu reads ExpenseReportTransaction.Report, so it must run after the
            // transaction setup above. Every path that lacks a report has already returned.
            SetupFABMenu();

            // Each handler receives updates or uploads for one kind of synchronized data.
            _syncHelper = new SynchronizedHelper() {
                ExpenseReportsUpdateHandler = HandleExpenseReportsUpdated,
                ExpenseReportsUploadHandler = HandleExpenseReportsUploaded,
                ExpensesUpdateHandler = HandleExpenseRecordsUpdated,
                ExpensesUploadHandler = HandleExpenseRecordsUploaded,
                ReceiptsUpdateHandler = HandleReceiptsUpdated,
                ReceiptsUploadHandler = HandleReceiptsUploaded,
                CustomFieldScriptsUpdateHandler = HandleCustomScriptsUpdated,
                OrganizationsUpdateHandler = HandleOrganizationUpdated,

            };

            // Subscribing before the Sync calls below lets HandleSynchronized see their results.
            CoreFacade.Instance.Synchronized += HandleSynchronized;
            if (!_restoredFromBundle) {
                _activityStarted = true;
            }

            CoreFacade.Instance.Sync(8192, true);
            CoreFacade.Instance.Sync(512, true);

            // Click handlers are attached only if BuildUI created these buttons.
            if (_btnExcludeAll != null)
                _btnExcludeAll.Click += HandleExcludeAllExpense;

            if (_btnIncludeAll != null)
                _btnIncludeAll.Click += HandleIncludeAllExpense;
        }

        /// <summary>
        /// The FAB is shown only for reports that are neither IsFtg nor SENT; otherwise it is set
        /// to Gone. Its colour comes from SetButtonColor on SDK 21 and above when there is no
        /// accent colour, and from Helpers.SetupBranding otherwise. Each tap rebuilds the menu
        /// flags from the organization's services.
        /// </summary>
        private void SetupFABMenu() {

            bool showItemMileage = false;
            bool showItemAllowance = false;
            bool showNewExpense = false;
            bool showNewFoodBenefit = false;
            bool showNewFuelBenefit = false;

            _fab_show_animation = AnimationUtils.LoadAnimation(this, 2130771989);
            _fab_hide_animation = AnimationUtils.LoadAnimation(this, 2130771988);

            if (!CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.SENT) {
                _fab_button.Visibility = ViewStates.Visible;

                if ((Int32)Build.VERSION.SdkInt >= 21 && string.IsNullOrEmpty(pk.AccentColor)) {
                    SetButtonColor(_fab_button);
                } else {
                    Helpers.SetupBranding(_fab_button, pk);
                }

                _fab_button.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_menu_mylocation, 0, 0));

                // The flags and category lists are reset and recomputed on every tap, so the menu
                // follows the organization's current categories.
                _fab_button.Click += (sender, e) => {
                    showItemMileage = false;
                    showItemAllowance = false;
                    showNewExpense = false;
                    showNewFoodBenefit = false;
                    showNewFuelBenefit = false;

                    core.BL.Service serviceFound = null;
                    Organization organization = null;
                    List<ExpenseCategory> categoryFoundMileage = new List<ExpenseCategory>();
                    List<ExpenseCategory> categoryFoundAllowance = new List<ExpenseCategory>();
                    List<ExpenseCategory> categoryFoundExpense = new List<ExpenseCategory>();
                    List<ExpenseCategory> categoryFoundFood = new List<ExpenseCategory>();
                    List<ExpenseCategory> categoryFoundFuel = new List<ExpenseCategory>();

                    // Without an organization Id every flag stays false and every list stays
                    // empty.
                    if (pk.Id != null) {
                        organization = pk;

                        if (organization != null) {
                            // Only the first service of type EXPENSE_MANAGEMENT_SERVICE is used;
                            // if there is none, all flags stay false.
                            serviceFound = organization.Services.FirstOrDefault(s => s.ClassType == core.BL.Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);
                            if (serviceFound != null) {
                                categoryFoundMileage = serviceFound.Categories.Where(c => c.CategoryType == ExpenseCategoryType.MILEAGE).ToList();
                                if (categoryFoundMileage != null && categoryFoundMileage.Count > 0) {
                                    showItemMileage = true;
                                }

                                categoryFoundAllowance = serviceFound.Categories.Where(c => c.CategoryType == ExpenseCategoryType.SUBSISTENCE_ALLOWANCE).ToList();
                                if (categoryFoundAllowance != null && categoryFoundAllowance.Count > 0 || (categoryFoundAllowance != null && categoryFoundAllowance.Count > 0)) {
                                    showItemAllowance = true;
                                }

                                // OTHER categories enable the plain new-expense item.
                                categoryFoundExpense = serviceFound.Categories.Where(c => c.CategoryType == ExpenseCategoryType.OTHER || c.CategoryType == ExpenseCategoryType.OTHER).ToList();
                                if (categoryFoundExpense != null && categoryFoundExpense.Count > 0) {
                                    showNewExpense = true;
                                }

                                categoryFoundFood = serviceFound.Categories.Where(c => c.CategoryType == ExpenseCategoryType.FOOD_BENEFIT).ToList();
                                if (categoryFoundFood != null && categoryFoundFood.Count > 0) {
                                    showNewFoodBenefit = true;
                                }
                            }
                        }
                    }

                    // The item callback dispatches on the tapped menu item's id, using the
                    // category lists captured by this closure.
                    Helpers.SetupFABMenu(this, _fab_button, pk, false, showItemMileage, showItemAllowance, showNewExpense, showNewFoodBenefit, showNewFuelBenefit, false, false, "", (sender2, e2) => {

                        try {
                            // The receipt item goes through AddExpense with
                            // VerificationType.RECEIPT.
                            if (e2.Item.ItemId == Resource.Id.item_expense) {
                                AddExpense(VerificationType.RECEIPT);
                            } else if (e2.Item.ItemId == Resource.Id.item_mileage) {
                                // With more than one mileage category, AddExpense lets the user
                                // choose. With exactly one, that category's account and id are
                                // preset, and report and organization changes are locked. The
                                // FleetManagementTripsActivity is opened when the category has
                                // fleet management, and MileageActivity otherwise.
                                if (categoryFoundMileage.Count > 1) {
                                    AddExpense(VerificationType.CAR_SPECIFICATION);
                                } else if (categoryFoundMileage[0].HasFleetManagement) {
                                    Intent intent = new Intent(this, typeof(FleetManagementTripsActivity));
                                    intent.PutExtra("param_organization_id", organization.Id);
                                    intent.PutExtra("param_account_id", categoryFoundMileage[0].AccountingNumberId);
                                    intent.PutExtra("param_tax_account_number_selected", serviceFound.TaxAccountingNumberId);
                                    intent.PutExtra("param_category_id", categoryFoundMileage[0].Id);
                                    intent.PutExtra("param_disable_expensereport_change", true);
                                    intent.PutExtra("param_disable_organization_change", true);
                                    // The report is handed to the started activity through the
                                    // application object, not through an intent extra.
                                    Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                                    StartActivityForResult(intent, 31);
                                } else {
                                    Intent intent = new Intent(this, typeof(MileageActivity));
                                    intent.PutExtra("param_organization_id", organization.Id);
                                    intent.PutExtra("param_account_id", categoryFoundMileage[0].AccountingNumberId);
                                    intent.PutExtra("param_tax_account_number_selected", serviceFound.TaxAccountingNumberId);
                                    intent.PutExtra("param_category_id", categoryFoundMileage[0].Id);
                                    intent.PutExtra("param_disable_expensereport_change", true);
                                    intent.PutExtra("param_disable_organization_change", true);
                                    Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                                    StartActivityForResult(intent, 26);
                                }
                            } else if (e2.Item.ItemId == Resource.Id.item_expensereport) {

                                // Builds a name from the EXPENSE_REPORT label, first name and last
                                // name. Missing parts become empty but keep their separating
                                // spaces: with no person the name is the label plus two trailing
                                // spaces.
                                var person = CoreFacade.Instance.Person;
                                var reportName = string.Format("{0} {1} {2}",
                                    StringResourceAccessor.GetString("EXPENSE_REPORT"),
                                    person != null && !string.IsNullOrEmpty(person.FirstName) ? person.FirstName : string.Empty,
                                    person != null && !string.IsNullOrEmpty(person.LastName) ? person.LastName : string.Empty);

                                // Starts this same activity with param_new_expense set and no
                                // report id, so its OnCreate takes the new-report branch.
                                Intent newReportIntent = new Intent(this, typeof(ExpenseActivityContentActivity));
                                newReportIntent.PutExtra("param_exense_report_name", reportName);
                                newReportIntent.PutExtra("param_new_expense", true);
                                newReportIntent.PutExtra("param_organization_id", organization.Id);
                                StartActivityForResult(newReportIntent, 9);
                            } else if (e2.Item.ItemId == Resource.Id.item_mealallowance) {
                                // With more than one allowance category, AddExpense lets the user
                                // choose. With exactly one, a Domestic category opens the domestic
                                // allowance screen and any other opens the international one. Both
                                // are editable and locked to this report and organization.
                                if (categoryFoundAllowance.Count > 1) {
                                    AddExpense(VerificationType.SUBSISTENCE_ALLOWANCE);
                                } else if (categoryFoundAllowance[0].Domestic) {
                                    Intent intent = new Intent(this, typeof(SubsistenceAllowanceActivity));
                                    intent.PutExtra("param_organization_id", pk.Id);
                                    intent.PutExtra("param_account_id", categoryFoundAllowance[0].AccountingNumberId);
                                    intent.PutExtra("param_tax_account_number_selected", serviceFound.TaxAccountingNumberId);
                                    intent.PutExtra("param_category_id", categoryFoundAllowance[0].Id);
                                    intent.PutExtra("param_readonly", false);
                                    intent.PutExtra("param_disable_expensereport_change", true);
                                    intent.PutExtra("param_disable_organization_change", true);
                                    Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                                    StartActivityForResult(intent, 30);
                                } else {
                                    Intent intent = new Intent(this, typeof(SubsistenceAllowanceInternationalActivity));
                                    intent.PutExtra("param_organization_id", pk.Id);
                                    intent.PutExtra("param_account_id", categoryFoundAllowance[0].AccountingNumberId);
                                    intent.PutExtra("param_tax_account_number_selected", serviceFound.TaxAccountingNumberId);
                                    intent.PutExtra("param_category_id", categoryFoundAllowance[0].Id);
                                    intent.PutExtra("param_readonly", false);
                                    intent.PutExtra("param_disable_expensereport_change", true);
                                    intent.PutExtra("param_disable_organization_change", true);
                                    Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                                    StartActivityForResult(intent, 30);
                                }
                            } else if (e2.Item.ItemId == Resource.Id.item_foodbenefit) {
                                // Food benefits open a web page whose URL carries the
                                // organization, category and report ids and is wrapped by
                                // UriWithAuthToken. It is started without waiting for a result.
                                var category = pk.GetExpenseCategory(ExpenseCategoryType.FOOD_BENEFIT);
                                Intent intent = new Intent(this, typeof(WebViewActivity));
                                intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.FOOD_BENEFIT_URL +
                                                                                                       "?id=new&organizationId=" + pk.Id +
                                                                                                       "&categoryId=" + category.Id +
                                                                                                       "&expenseReportId=" + _reportId));
                                intent.PutExtra("param_webview_use_cache", false);
                                intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("NEW_FOOD_BENEFIT"));
                                StartActivity(intent);
                            }
                        } catch (Exception ex) {
                            Utilities.WriteLine("Exception: {0} - {1}", ex.Message, ex.StackTrace);
                        }
                    });
                };
            } else {
                // IsFtg or SENT reports keep the FAB Gone.
                _fab_button.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// Switches only between Visible and Invisible. A FAB set to Gone by SetupFABMenu is never
        /// changed, so swipes cannot reveal it on sent reports. Repeated calls in the same state do
        /// nothing and do not replay the animation.
        /// </summary>
        public void ShowFAB(bool show) {

            if (!show && _fab_button.Visibility == ViewStates.Visible) {
                PlayAnimation(show);
                _fab_button.Visibility = ViewStates.Invisible;

                return;
            } else if (show && _fab_button.Visibility == ViewStates.Invisible) {
                PlayAnimation(show);
                _fab_button.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// The opposite animation is cancelled first, so a half-played show cannot continue over a
        /// hide, or the reverse.
        /// </summary>
        private void PlayAnimation(bool show) {
            if (show) {
                _fab_hide_animation.Cancel();
                _fab_button.StartAnimation(_fab_show_animation);
            } else {
                _fab_show_animation.Cancel();
                _fab_button.StartAnimation(_fab_hide_animation);
            }
        }

        /// <summary>
        /// Includes the excluded expenses one at a time, awaiting each IncludeExpenseInReport call,
        /// and collects every validation response. Any responses are shown together in one alert.
        /// Example: with three excluded expenses of which one returns two responses, the alert
        /// lists those two. Both tables are then refreshed and the report marked dirty.
        /// </summary>
        private async void HandleIncludeAllExpense(object sender, EventArgs e) {
            // The shared loading dialog gets a temporary message, which is reset to LOADING after
            // dismissal.
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("ADDING_ALL_EXPENSES_TO_REPORT"));
            _progressDialogInitTransaction.Show();

            var allResponses = new List<ValidateResponse>();

            foreach (var excpenseRecord in CoreFacade.Instance.ExpenseReportTransaction.ExcludedExpenses.List) {
                var responses = await CoreFacade.Instance.ExpenseReportTransaction.IncludeExpenseInReport(excpenseRecord.Id, true);

                if (responses.Count > 0) {
                    allResponses.AddRange(responses);
                }
            }

            if (allResponses.Count > 0) {
                new Helpers.Alert(ValidateResponse.FormatText(allResponses), StringResourceAccessor.GetString("VALIDATION_FAILED"), this);
            }

            PopulateIncludedExpensesViewData();
            PopulateExcludedExpensesViewData();

            SetDirty(true);

            // After including everything there is nothing left to include, so only the exclude-all
            // button stays visible.
            _btnIncludeAll.Visibility = ViewStates.Invisible;
            _btnExcludeAll.Visibility = ViewStates.Visible;

            _progressDialogInitTransaction.Dismiss();
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("LOADING"));
        }
    }
}

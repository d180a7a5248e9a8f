/*
 * Edits one fuel benefits expense record on an Android screen. OnCreate reads the organization and
 * record ids from the intent or the saved state, loads the record, and registers the activity as
 * script callback and sync listener. It then splits car specification records into included and
 * available lists and calls CreateView, which builds the odometer fields, the custom fields and
 * two trip tables. Ticking a row moves a record between the lists through
 * HandleBusinessTripInFuelBenefits, and PopulateData redraws both tables. Edits mark the screen
 * dirty, which drives the save item; saving validates, writes the odometer values and the record,
 * then updates each changed trip record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Service = com.torrolix.mobile.core.BL.Service;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    [Android.App.Activity (Label = "", Theme = "@style/SparaKvittot.Theme7.Back", MainLauncher = false, Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class FuelBenefitsActivity : BaseAppcompatActivity, IJintScriptCallback, View.IOnTouchListener, AdapterView.IOnItemClickListener, View.IOnClickListener
    {
        /// <summary>
        /// Vertical container that CreateView clears and refills; the odometer fields, custom field
        /// controls, dividers, headers and both trip tables are appended to it in creation order,
        /// so that order is the on-screen order.
        /// </summary>
        protected LinearLayout _root; 
        /// <summary>
        /// Custom field views filled by CustomFieldHelper.CreateControl; UpdateVisualValueOfField
        /// looks a view up here by definition id, and the script callbacks hand the whole table to
        /// the helper.
        /// </summary>
        readonly Hashtable _customViews = new Hashtable();

        protected ExpenseRecord _expenseRecord;
        protected ExpenseReport _report;
        protected SynchronizedHelper _syncHelper;
        protected string _organizationId;
        /// <summary>
        /// Shared layout parameters reused for every row and cell that the two populate methods
        /// build.
        /// </summary>
        protected TableLayout.LayoutParams _rowLayoutMatchParent = new TableLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        protected TableRow.LayoutParams _cellLayout = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        protected string _categoryId;
        protected string _expenseRecordId;
        /// <summary>
        /// One non-cancelable, indeterminate dialog reused by the save paths and by add-all and
        /// remove-all; the last two change its message while running and set it back to LOADING
        /// when done.
        /// </summary>
        private ProgressDialog _progressDlg;

        protected IMenu _menu;
        /// <summary>
        /// True while the screen holds unsaved edits; change it through SetDirty so the options
        /// menu is rebuilt, and OnBackPressed reads it to warn before leaving.
        /// </summary>
        protected bool _isDirty;
        /// <summary>
        /// Only restored from saved state; when true, OnCreateOptionsMenu hides the edit/save item
        /// entirely.
        /// </summary>
        protected bool _stayReadonly;
        protected bool _manual_accounting;
        /// <summary>
        /// Selects edit mode versus read-only mode for the menu item; the save button and the menu
        /// item both flip it.
        /// </summary>
        protected bool _readonly;

        /// <summary>
        /// Set when a save is started from the menu or save button; OnBackPressed then returns Ok
        /// with the record id instead of Canceled.
        /// </summary>
        protected bool _hasChanged;

        /// <summary>
        /// The verification whose odometer values and car specification references this screen
        /// edits; the sync handlers replace it when the record is reloaded.
        /// </summary>
        protected FuelBenefitsSpecificationVerification _fuelBenefits;

        /// <summary>
        /// True when the open report transaction's included expenses contain this record; it
        /// decides whether the EXPENSE_REPORT dimension is written.
        /// </summary>
        protected bool _recordIsIncluded;

        private TextInputLayout _periodTil;
        private TextInputLayout _odometerStartTil;
        private TextInputLayout _odometerEndTil;
        private Button _removeAllBtn;
        private Button _addAllBtn;
        private TableLayout _includedBusinessTripsTl;
        private TableLayout _availableBusinessTripsTl;

        protected FloatingActionButton _fab_button;

        /// <summary>
        /// Attached to trip row views so that the single OnClick can find the record and the
        /// handler to run; it derives from Java.Lang.Object because an Android view's Tag holds
        /// Java objects.
        /// </summary>
        protected class Tag : Java.Lang.Object
        {
            public Action<View> Dispatch { get; set; }

            /// <summary>
            /// SetDispatcher fills this with expense.Id, so for tags created there it equals
            /// Expense.Id.
            /// </summary>
            public string CarSpecificationId;
            public ExpenseRecord Expense;
        }

        /// <summary>
        /// Working lists that HandleBusinessTripInFuelBenefits moves records between and that the
        /// populate methods draw; both are null until HandleBusinessTripsLists finds records.
        /// </summary>
        private List<ExpenseRecord> _includedBusinessTripRecords;
        private List<ExpenseRecord> _availableBusinessTripRecords;

        /// <summary>
        /// Snapshots built by separate ToList calls from the same query as the working lists, so
        /// they are distinct list objects even when their contents match.
        /// </summary>
        private List<ExpenseRecord> _initalIncludedBusinessTripsList;
        private List<ExpenseRecord> _initalAvailableBusinessTripsList;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // When an unauthenticated event was already recorded, the screen closes before any
            // registration or view setup; OnDestroy copes with this because _root is null-checked
            // and _syncHelper is only disposed when set.
            if (Application.TheApplication.GotUnAuthenticationEvent)
            {
                Finish();
                return;
            }

            // Any unauthorized access reported elsewhere closes this screen; the handler is
            // removed again in OnDestroy.
            Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

            SetContentView(Resource.Layout.FuelBenefitsLayout);

            _root = FindViewById<LinearLayout>(Resource.Id.VerificationLayoutRoot);

            _progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDlg.Indeterminate = true;
            _progressDlg.SetCancelable(false);
            _progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));

            // Dividers are drawn only before the first child; dark mode switches them off
            // entirely.
            _root.ShowDividers = ShowDividers.Beginning;
            _root.SetDividerDrawable(Resources.GetDrawable(Resource.Drawable.LineDivider));

            if (Helpers.IsDarkMode())
            {
                _root.ShowDividers = ShowDividers.None;
            }

            // The sync helper is built with the update and upload handlers; HandleSynchronized
            // forwards the core Synchronized event to it.
            _syncHelper = new SynchronizedHelper{ ExpensesUpdateHandler = HandleExpensesUpdated, ExpensesUploadHandler = HandleExpensesUploaded};

            CoreFacade.Instance.Synchronized += HandleSynchronized;

            _fab_button = FindViewById<FloatingActionButton>(Resource.Id.fab);

            // Kept hidden until CreateView decides whether the add button applies to the current
            // report.
            _fab_button.Visibility = ViewStates.Gone;

            // The script engine is pushed only while a report transaction is open, and OnDestroy
            // pops it under the same test, so the two calls must stay paired.
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
            {
                CoreFacade.Instance.PushJintEngine();
            }

            // Registers the activity and the fuel benefits container before CreateView, which
            // reads custom field definitions and sets values through CoreFacade.
            CoreFacade.Instance.SetJintCallback(this);
            CoreFacade.Instance.SetContainer(CustomFieldContainerType.FUEL_BENEFITS);


            // A fresh start reads only organization id, record id and read-only flag from the
            // intent; category id and stay-readonly then keep their defaults (null and false).
            if (savedInstanceState == null)
            {
                _organizationId = Intent.GetStringExtra("param_organization_id");
                _expenseRecordId = Intent.GetStringExtra("param_expense_record_id");
                _readonly = Intent.GetBooleanExtra("param_readonly", false);

                if (!string.IsNullOrEmpty(_expenseRecordId))
                {
                    _expenseRecord = CoreFacade.Instance.GetExpenseRecord(_expenseRecordId);
                    // The record read on the previous line is replaced by the result of
                    // Helpers.GetExpenseRecordAsync; a null result cancels the screen before any
                    // list or view is built.
                    if ((this._expenseRecord = await Helpers.GetExpenseRecordAsync(this.SupportFragmentManager, this, _expenseRecordId)) == null)
                    {
                        SetResult(Result.Canceled);
                        Finish();
                        return;
                    }

                }
            }
            else
            {
                // Missing saved values come back as empty strings, which the IsNullOrEmpty checks
                // below treat the same as absent ids.
                _organizationId = savedInstanceState.GetString("param_organization_id", "");
                _categoryId = savedInstanceState.GetString("param_category_id", "");
                _expenseRecordId = savedInstanceState.GetString("param_expense_record_id", "");
                _stayReadonly = savedInstanceState.GetBoolean("param_stay_readonly", false);
                _readonly = savedInstanceState.GetBoolean("param_readonly", false);

                if (!string.IsNullOrEmpty(_expenseRecordId))
                {
                    this._expenseRecord = CoreFacade.Instance.GetExpenseRecord(_expenseRecordId);
                    // Same reload as on a fresh start, but a null result finishes without setting
                    // a result.
                    if ((this._expenseRecord = await Helpers.GetExpenseRecordAsync(this.SupportFragmentManager, this, _expenseRecordId)) == null)
                    {
                        Finish();
                        return;
                    }
                }
            }

			_report = Application.TheApplication.ExpenseReport;

            // Every later step reads odometer values and references through this object.
            _fuelBenefits = _expenseRecord.FuelBenefitsSpecificationVerification;

            _organization = CoreFacade.Instance.GetOrganization(_organizationId);
            if (_organization != null && _organization.Services != null)
            {
                // A branded theme is applied when the organization has an accent color that
                // differs from the app's accent color string (each trimmed by a different prefix
                // length before comparing), or on any API level below 21.
                if (!string.IsNullOrEmpty(_organization.AccentColor) && (Resources.GetString(Resource.Color.AccentColor).Substring(3) != _organization.AccentColor.Substring(1) || (int)Build.VERSION.SdkInt < 21))
                {
                    SetTheme(Resource.Style.BrandedTheme);
                }
            }

            ExpenseRecord.GetExpenseCategory(_organizationId, !string.IsNullOrEmpty(_categoryId) ? _categoryId : _expenseRecord != null ? _expenseRecord.CategoryId : null);

            // Prepares the verification for this record, organization and category before the
            // lists and views are built from it.
            CoreFacade.Instance.PrepareFuelBenefitsSpecificationVerification(_expenseRecord, _organizationId, _categoryId);

            // Evaluates to false when there is no transaction at all.
            _recordIsIncluded = CoreFacade.Instance.ExpenseReportTransaction != null ? CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.List.Contains(_expenseRecord) : false;

            // Only a record that has no report id yet is stamped with the current report's id
            // here; a record already tied to a report keeps it until saved.
            if (_report != null && _recordIsIncluded && _expenseRecord.ExpenseReportId == null)
            {
                _expenseRecord.ExpenseReportId = _report.Id;

                // Set custom dimension for expenserecord which is related to an expensereport.
                SetCustomDimensionValue("EXPENSE_REPORT", _report.Id);
            }

            // The lists must exist before CreateView, because the header setup reads their counts
            // to show or hide the add-all and remove-all buttons.
            HandleBusinessTripsLists();

            CreateView();

            // Enables the up arrow; OnOptionsItemSelected routes it to OnBackPressed so it gets
            // the same dirty check as the back key.
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("FUEL_BENEFITS");
        }

        /// <summary>
        /// Hooks the cancel button, when one is present, to OnBackPressed so leaving through it
        /// shows the same lose-changes warning.
        /// </summary>
        private void AddOnClickToCancelButton()
        {
            if (_cancelButton != null)
            {
                _cancelButton.Click += delegate (object o, EventArgs e)
                {
                    OnBackPressed();
                };
            }
        }

        /// <summary>
        /// The save button repeats the toggle logic of the menu item in OnOptionsItemSelected.
        /// </summary>
        private void AddOnClickToSaveButton()
        {
            if (_saveButton != null)
            {
                _saveButton.Click += delegate (object o, EventArgs e)
                {
                    // In edit mode the click switches to read-only and saves only a dirty screen.
                    // _isDirty is cleared before SaveFuelBenefitsAndExit so that its closing
                    // OnBackPressed takes the _hasChanged branch rather than the warning dialog;
                    // when nothing is dirty only the flag flips.
                    if (!_readonly)
                    {
                        _readonly = !_readonly;
                        if (_isDirty)
                        {
                            _isDirty = false;
                            _hasChanged = true;
                            SaveFuelBenefitsAndExit();
                        }
                    }
                    else
                    {
                        // In read-only mode the click enters edit mode, and rebuilding the menu
                        // swaps the edit icon for the save icon.
                        _readonly = !_readonly;
                        InvalidateOptionsMenu();

                    }
                };

            }
        }

        protected override void OnDestroy()
        {
            // Mirrors the conditional push in OnCreate; the transaction state decides both.
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
            {
                CoreFacade.Instance.PopJintEngine();
            }

            _root?.RemoveAllViews();

            // Clears the script callback registered in OnCreate, and the next lines remove both
            // event handlers, so no core event reaches a destroyed activity.
            CoreFacade.Instance.SetJintCallback(null);

            Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

            CoreFacade.Instance.Synchronized -= HandleSynchronized;
            if (_syncHelper != null)
                _syncHelper.Dispose();

            // Clears the application-wide trip list when this screen is destroyed.
            Application.TheApplication.FleetManagementTrips = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Builds the whole form from scratch and is called once from OnCreate; the add-all and
        /// remove-all click handlers are attached at its end, so a second call would attach them
        /// twice.
        /// </summary>
        protected void CreateView()
        {
            _root.RemoveAllViews();

            // Inflated without a parent and then added to _root, so the default layout parameters
            // of the added view apply.
            var _outerView = LayoutInflater.Inflate (Resource.Layout.VerificationLayout, null);
            _root.AddView (_outerView);

            // Distance unit label for the odometer hints: MILES when the verification says so, KM
            // for any other value.
            string distanceUnits = _fuelBenefits.DistanceUnit == CarSpecificationVerification.DistanceUnitType.MILES ? StringResourceAccessor.GetString("MILES") : StringResourceAccessor.GetString("KM");

            _periodTil = _outerView.FindViewById<TextInputLayout>(Resource.Id.TextInputLayoutEditText);
            _periodTil.SetPadding(0, (int)ScreenMetrics.DpToPixels(10, this), 0, 0);
            _periodTil.EditText.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapSentences;
            _periodTil.EditText.SetSingleLine(true);
            _periodTil.EditText.Text = _fuelBenefits.Period.Name;
            _periodTil.Hint = StringResourceAccessor.GetString("PERIOD");
            Helpers.SetupBranding(_periodTil, _organization, this);

            // Each text field is a fresh inflation of the same layout, so FindViewById on the new
            // _outerView finds the new field and not an earlier one with the same id.
            _outerView = LayoutInflater.Inflate (Resource.Layout.VerificationLayout, null);
            _odometerStartTil = _outerView.FindViewById<TextInputLayout>(Resource.Id.TextInputLayoutEditText);
            _root.AddView(_outerView);
            _odometerStartTil.EditText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned;
            _odometerStartTil.EditText.SetSingleLine(true);
            // The stored value is written before the AfterTextChanged handler is attached, so
            // filling the field does not mark the screen dirty.
            _odometerStartTil.EditText.Text = _fuelBenefits.OdometerStart.ToString();
            _odometerStartTil.Hint = StringResourceAccessor.GetString("ODOMETER_START") + " (" + distanceUnits + ")" + "*";
            Helpers.SetupBranding(_odometerStartTil, _organization, this);
            // Every edit marks the screen dirty, including clearing the field; only non-empty text
            // is written to the ODOMETER_START dimension and used to recompute the total from both
            // fields.
            _odometerStartTil.EditText.AfterTextChanged += delegate (object senderTextChange, Android.Text.AfterTextChangedEventArgs e)
            {
                Utilities.WriteLine("Changing odometer_start to " + e.Editable.ToString());

                var odometerStartVal = e.Editable.ToString();

                if (!string.IsNullOrEmpty(odometerStartVal))
                {
                    SetCustomDimensionValue("ODOMETER_START", odometerStartVal);
                    // For example, typing 1200 here with 1350 in the end field sets the total to
                    // 150. _odometerEndTil is assigned later in CreateView, but the handler only
                    // runs on user edits after CreateView has finished.
                    UpdateOdometerTotal(odometerStartVal, _odometerEndTil.EditText.Text);
                }

                SetDirty(true);
            };

            _outerView = LayoutInflater.Inflate (Resource.Layout.VerificationLayout, null);
            _odometerEndTil = _outerView.FindViewById<TextInputLayout>(Resource.Id.TextInputLayoutEditText);
            _root.AddView(_outerView);
            _odometerEndTil.EditText.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned;
            _odometerEndTil.EditText.SetSingleLine(true);
            _odometerEndTil.EditText.Text = _fuelBenefits.OdometerEnd.ToString();
            _odometerEndTil.Hint = StringResourceAccessor.GetString("ODOMETER_END") + " (" + distanceUnits + ") " + "*";
            Helpers.SetupBranding(_odometerEndTil, _organization, this);
            // Mirrors the start handler: empty text only marks dirty, any other text updates
            // ODOMETER_END and recomputes the total from the current start text.
            _odometerEndTil.EditText.AfterTextChanged += delegate (object senderTextChange, Android.Text.AfterTextChangedEventArgs e)
            {
                Utilities.WriteLine("Changing odometer_end to " + e.Editable.ToString());

                var odometerEndVal = e.Editable.ToString();

                if (!string.IsNullOrEmpty(odometerEndVal))
                {
                    SetCustomDimensionValue("ODOMETER_END", odometerEndVal);
                    UpdateOdometerTotal(_odometerStartTil.EditText.Text, odometerEndVal);
                }

                SetDirty(true);
            };

            foreach (var cfd in CoreFacade.Instance.GetCustomFieldDefinitions())
            {
                // The Period definition only controls whether the period text field is editable;
                // CreateControl below still builds a control for it like every other definition.
                if (cfd.Name == "Period")
                {
                    _periodTil.EditText.Enabled = !cfd.Disabled;
                }

                // The two callbacks write a plain or a list value through CoreFacade, mark the
                // screen dirty and return 1 to the helper.
                CustomFieldHelper.CreateControl
                    (
                        cfd, this, _customViews, _root, _organization, this,
                        (defValue, value) => { CoreFacade.Instance.SetValue(defValue, value); SetDirty(true); return 1; },
                        (defListValue, cfvt) => { CoreFacade.Instance.SetListValue(defListValue, cfvt); SetDirty(true); return 1; },
                        _expenseRecord);
            }

            // Runs after the custom field controls exist, because it writes into a view registered
            // in _customViews.
            UpdateOdometerEndPreviousMonthValue();

            _fab_button = base.FindViewById<FloatingActionButton>(Resource.Id.fab);

            _fab_button.Visibility = ViewStates.Gone;

            // The button shows when no report is current, or when the transaction's report is
            // neither flagged IsFtg nor archived; in every other case it stays hidden.
            if (_report == null || (!CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.ARCHIVED))
            {
                _fab_button.Visibility = ViewStates.Visible;

                // On API 21 and up without an organization accent color the default button color
                // is used; otherwise organization branding is applied.
                if ((int)Build.VERSION.SdkInt >= 21 && string.IsNullOrEmpty(_organization.AccentColor))
                {
                    SetButtonColor(_fab_button);
                }
                else
                {
                    Helpers.SetupBranding(_fab_button, _organization);
                }

                _fab_button.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_add_white_36dp, 0, 0));
                _fab_button.Click += (sender, e) =>
                {
                    bool showFab = false; // We only want fab on Fuel Benefits if it can include business trips.

                    Service service = null;
                    Organization org = null;
                    List<ExpenseCategory> businessTripCategories = new List<ExpenseCategory>();

                    // The add menu needs an expense management service with at least one MILEAGE
                    // category; without one the first click hides the button and does nothing
                    // more.
                    if (_organization.Id != null)
                    {
                        org = _organization;

                        if (org != null)
                        {
                            service = org.Services.FirstOrDefault(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE);

                            if (service != null)
                            {
                                businessTripCategories = service.Categories.Where(c => c.CategoryType == ExpenseCategoryType.MILEAGE).ToList();

                                if (businessTripCategories != null && businessTripCategories.Count > 0)
                                {
                                    showFab = true;
                                }
                            }
                        }
                    }

                    if (!showFab)
                    {
                        _fab_button.Visibility = ViewStates.Gone;
                        return;
                    }

                    // Only the mileage item is handled: it opens MileageActivity for the first
                    // mileage category with the service's tax account, linked to this fuel
                    // benefits id, with organization and report changes disabled.
                    Helpers.SetupFABMenu(this, _fab_button, _organization, false, showFab, false, false, false, false, false, true, "", (sender2, e2) =>
                    {
                        try
                        {
                            if (e2.Item.ItemId == Resource.Id.item_mileage)
                            {
                                var businessTripIntent = new Intent(this, typeof (MileageActivity));
                                businessTripIntent.PutExtra("param_organization_id", org.Id);
                                businessTripIntent.PutExtra("param_account_id", businessTripCategories[0].AccountingNumberId);
                                businessTripIntent.PutExtra("param_tax_account_number_selected", service.TaxAccountingNumberId);
                                businessTripIntent.PutExtra("param_category_id", businessTripCategories[0].Id);

                                businessTripIntent.PutExtra("param_disable_expensereport_change", true);
                                businessTripIntent.PutExtra("param_disable_organization_change", true);
                                businessTripIntent.PutExtra("from_fuel_benefits", true);
                                businessTripIntent.PutExtra("fuel_benefits_id", _fuelBenefits.Id);

                                // The shared application report is set to the transaction's report
                                // before the launch; OnResume rebuilds the trip lists when this
                                // screen returns to the front.
                                Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;

                                StartActivityForResult(businessTripIntent, 26);
                            }
                        }
                        catch (Exception exc)
                        {
                            Utilities.WriteLine("Exception: {0} - {1}", exc.Message, exc.StackTrace);
                        }
                    });
                };
            }

            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.MediumBlackColorDarktheme : Resource.Color.Age);

            // Each header is added before its table, giving included trips above available trips,
            // framed by the two dividers.
            SetupIncludedBusinessTripsHeaderUI();
            _includedBusinessTripsTl = CreateBusinessTripsTableUI();
            _root.AddView(_includedBusinessTripsTl);

            SetupAvailableBusinessTripsHeaderUI();
            _availableBusinessTripsTl = CreateBusinessTripsTableUI();
            _root.AddView(_availableBusinessTripsTl);

            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.MediumBlackColorDarktheme : Resource.Color.Age);

            // Fills both tables and sets the header buttons' visibility before their click
            // handlers are attached.
            PopulateData();

            if (_removeAllBtn != null)
            {
                _removeAllBtn.Click += HandleRemoveAllBusinessTrips;
            }

            if (_addAllBtn != null)
            {
                _addAllBtn.Click += HandleAddAllBusinessTrips;
            }
        }

        /// <summary>
        /// Opens the category picker for a verification type with request code 2; nothing happens
        /// without an organization, for the default UNKNOWN type, or when the organization does not
        /// use expense categories.
        /// </summary>
        protected void AddBusinessTrip(VerificationType verType = VerificationType.UNKNOWN)
        {
            if (_organization == null)
            {
                return;
            }

            int addBtnPos = 2;

            Intent intent = null;

            bool showCategories = _organization.UsesExpenseCategories;

            if (verType != VerificationType.UNKNOWN && showCategories)
            {
                intent = new Intent(this, typeof (ExpenseCategoryListActivity));
                intent.PutExtra("param_verification_type", (int)verType);
            }

            if (intent == null)
            {
                return;
            }

            intent.PutExtra("param_disable_organization_change", true);
            intent.PutExtra("param_disable_expensereport_change", true);

            intent.PutExtra("param_organization_id", _organization.Id);
            intent.PutExtra("from_fuel_benefits", true);

            this.StartActivityForResult(intent, addBtnPos);
        }

        protected void HandleUnauthorizedAccess(object sender, EventArgs e)
        {
            this.Finish();
        }

        /// <summary>
        /// The menu is rebuilt only when the flag really changes: SetDirty(true) twice in a row
        /// rebuilds it once, which keeps typing in the odometer fields from rebuilding the menu on
        /// every key.
        /// </summary>
        protected void SetDirty(bool dirty)
        {
            var change = _isDirty != dirty;

            _isDirty = dirty;

            if (change)
            {
                InvalidateOptionsMenu();
            }
        }

        /// <summary>
        /// Creates a Tag only when the view has none, so an existing tag keeps its original record
        /// and only its handler is replaced. A null handler also removes the click listener, which
        /// is how rows for approved records are made inert.
        /// </summary>
        protected void SetDispatcher (View view, ExpenseRecord expense, Action<View> dispatcher)
        {
            var vtag = view.Tag as Tag;

            if (vtag == null)
            {
                vtag = new Tag ()
                    {
                        CarSpecificationId = expense.Id, 
                        Expense = expense,
                    };
                view.Tag = vtag;
            }

            vtag.Dispatch = dispatcher;

            if (dispatcher != null)
            {
                view.SetOnClickListener(this);
            }
            else
            {
                view.SetOnClickListener(null);
            }
        }

        /// <summary>
        /// Resolves to true when the record may be saved: no validation messages, or only saveable
        /// ones that the user confirms; fatal messages show an alert and resolve to false.
        /// </summary>
        private async Task<bool> CheckCustomFields()
        {
            // The completion source bridges the dialog callback into an awaitable result.
            var task = new TaskCompletionSource<bool>();

            // Validation runs against the identifier of the record's verification, covering the
            // custom fields created in CreateView.
            var validations = await CoreFacade.Instance.Validate(_expenseRecord.Verification.Identifier);
            if (validations.Count > 0)
            {
                if (ValidateResponse.CanSave(validations))
                {
                    new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(
                        StringResourceAccessor.GetString("VALIDATION_FAILED"),
                        ValidateResponse.FormatText(validations) + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"),
                        StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), (result) =>
                    {
                        // Only OK confirms the save; any other dialog result is treated as a
                        // refusal.
                        switch (result.Result)
                        {
                            case DialogHelper.DialogResult.OK:
                                {
                                    task.SetResult(true);
                                    break;
                                }
                            default:
                                {
                                    task.TrySetResult(false);
                                    break;
                                }
                        }
                    });
                }
                else
                {
                    new Helpers.Alert(ValidateResponse.FormatFatalText(validations), StringResourceAccessor.GetString("ERROR"), this);
                    task.SetResult(false);
                }
            }
            else
            {
                task.SetResult(true);
            }

            // Awaits the completion source, so a confirmation dialog holds the caller until the
            // user answers.
            return await task.Task;
        }

        /// <summary>
        /// Saves without leaving the screen and is started from PopulateIncludedBusinessTripsData;
        /// it runs the same steps as SaveFuelBenefitsAndExit except the closing back navigation,
        /// and as async void its callers cannot wait for it.
        /// </summary>
        private async void SaveFuelBenefits()
        {
            Utilities.WriteLine("Saving fuel benefits");

            // A false answer from the last-update check stops the save before the progress dialog
            // is shown.
            if (!await Helpers.CheckExpenseLastUpdate(this.SupportFragmentManager, this, _expenseRecord.Id))
            {
                return;
            }

            _progressDlg.Show();

            if (!await CheckCustomFields())
            {
                _progressDlg.Dismiss();
                return;
            }

            // Set last expense report.
            if (_report != null && _recordIsIncluded)
            {
                SetCustomDimensionValue("EXPENSE_REPORT", _report.Id);
                _expenseRecord.ExpenseReportId = _report.Id;
            }

            _progressDlg.Dismiss();

            // The report id is then overwritten from _report regardless of the included flag, set
            // when a report is current and cleared when not; the block above therefore only adds
            // the EXPENSE_REPORT dimension.
            if (_report != null)
            {
                _expenseRecord.ExpenseReportId = _report.Id;
            }
            else
            {
                _expenseRecord.ExpenseReportId = null;
            }

            _expenseRecord.OverrideAutomaticAccounting = _manual_accounting;
            // The odometer text is parsed once for the record's verification and again for
            // _fuelBenefits, while the dimensions receive the raw text; the verification date
            // becomes the save time.
            _expenseRecord.FuelBenefitsSpecificationVerification.OdometerStart = Helpers.StringToDouble(_odometerStartTil.EditText.Text);
            _expenseRecord.FuelBenefitsSpecificationVerification.OdometerEnd = Helpers.StringToDouble(_odometerEndTil.EditText.Text);
            _expenseRecord.Verification.Date = DateTime.Now;
            _fuelBenefits.OdometerStart = Helpers.StringToDouble(_odometerStartTil.EditText.Text);
            _fuelBenefits.OdometerEnd = Helpers.StringToDouble(_odometerEndTil.EditText.Text);
            SetCustomDimensionValue("ODOMETER_START", _odometerStartTil.EditText.Text);
            SetCustomDimensionValue("ODOMETER_END", _odometerEndTil.EditText.Text);

            // The main record is written before any trip record is updated.
            await Helpers.UpdateExpenseRecordAsync(this.SupportFragmentManager, this, _expenseRecord);

            // The comparison is by list reference, and the snapshots come from separate ToList
            // calls, so it holds whenever HandleBusinessTripsLists built the lists and is false
            // only while all four are null.
            if (_initalIncludedBusinessTripsList != _includedBusinessTripRecords || _initalAvailableBusinessTripsList != _availableBusinessTripRecords)
            {
                foreach (var businessTripToUpdate in _includedBusinessTripRecords)
                {
                    // Only trips whose IsChanged flag was set by including, removing or restoring
                    // them are written.
                    if (businessTripToUpdate.IsChanged)
                    {
                        CoreFacade.Instance.UpdateExpenseRecord(businessTripToUpdate, true, true);
                    }
                }

                foreach (var businessTripToUpdate in _availableBusinessTripRecords)
                {
                    if (businessTripToUpdate.IsChanged)
                    {
                        CoreFacade.Instance.UpdateExpenseRecord(businessTripToUpdate, true, true);
                    }
                }
            }

            // Clearing the dirty flag rebuilds the menu, hiding the save item again.
            SetDirty(false);
        }

        /// <summary>
        /// Full save followed by leaving the screen; the menu item and save button clear _isDirty
        /// before calling it.
        /// </summary>
        private async void SaveFuelBenefitsAndExit()
        {
            Utilities.WriteLine("Saving fuel benefits");

            if (!await Helpers.CheckExpenseLastUpdate(this.SupportFragmentManager, this, _expenseRecord.Id))
            {
                return;
            }

            _progressDlg.Show();

            if (!await CheckCustomFields())
            {
                _progressDlg.Dismiss();
                return;
            }

            // Set last expense report.
            if (_report != null && _recordIsIncluded)
            {
                // Set custom dimension for expense report.
                SetCustomDimensionValue("EXPENSE_REPORT", _report.Id);
                _expenseRecord.ExpenseReportId = _report.Id;
            }

            _progressDlg.Dismiss();

            if (_report != null)
            {
                _expenseRecord.ExpenseReportId = _report.Id;
            }
            else
            {
                _expenseRecord.ExpenseReportId = null;
            }

            _expenseRecord.OverrideAutomaticAccounting = _manual_accounting;
            _expenseRecord.FuelBenefitsSpecificationVerification.OdometerStart = Helpers.StringToDouble(_odometerStartTil.EditText.Text);
            _expenseRecord.FuelBenefitsSpecificationVerification.OdometerEnd = Helpers.StringToDouble(_odometerEndTil.EditText.Text);
            _expenseRecord.Verification.Date = DateTime.Now;
            _fuelBenefits.OdometerStart = Helpers.StringToDouble(_odometerStartTil.EditText.Text);
            _fuelBenefits.OdometerEnd = Helpers.StringToDouble(_odometerEndTil.EditText.Text);
            SetCustomDimensionValue("ODOMETER_START", _odometerStartTil.EditText.Text);
            SetCustomDimensionValue("ODOMETER_END", _odometerEndTil.EditText.Text);

            await Helpers.UpdateExpenseRecordAsync(this.SupportFragmentManager, this, _expenseRecord);

            if (_initalIncludedBusinessTripsList != _includedBusinessTripRecords || _initalAvailableBusinessTripsList != _availableBusinessTripRecords)
            {
                foreach (var businessTripToUpdate in _includedBusinessTripRecords)
                {
                    if (businessTripToUpdate.IsChanged)
                    {
                        CoreFacade.Instance.UpdateExpenseRecord(businessTripToUpdate, true, true);
                    }
                }

                foreach (var businessTripToUpdate in _availableBusinessTripRecords)
                {
                    if (businessTripToUpdate.IsChanged)
                    {
                        CoreFacade.Instance.UpdateExpenseRecord(businessTripToUpdate, true, true);
                    }
                }
            }

            // _hasChanged is set before OnBackPressed so the screen returns Ok with the record id;
            // with _isDirty already false no warning dialog appears.
            SetDirty(false);

            _hasChanged = true;
            OnBackPressed();
        }

        /// <summary>
        /// Appends a full-width bar pxHeight pixels tall; color is a color resource id, applied as
        /// the background.
        /// </summary>
        private void AddDivider(int pxHeight, int color)
        {
            LinearLayout divider = new LinearLayout(this);
            divider.SetBackgroundResource(color);
            divider.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, pxHeight);
            _root.AddView(divider);
        }

        /// <summary>
        /// Recomputes the included and available lists from stored car specification records;
        /// called from OnCreate and again in OnResume, so records added on another screen appear on
        /// return.
        /// </summary>
        private void HandleBusinessTripsLists()
        {
            var carSpecificationRecords = CoreFacade.Instance.GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType.CAR_SPECIFICATION, _organizationId, true);

            // With no records or no fuel benefits object, all four list fields keep their previous
            // values, which are null on first use; the populate and header methods check for null.
            if (carSpecificationRecords.Count > 0 && _fuelBenefits != null)
            {
                // If report is transactioning; remove the ones that are in the transaction
                if (CoreFacade.Instance.ExpenseReportTransaction != null && CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
                {
                    carSpecificationRecords = carSpecificationRecords.Where(rec => !CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.ExpenseExist(rec.Id)).ToList();
                }

                // Included means linked to this fuel benefits id; available means linked to no
                // fuel benefits and to no report. A record linked to another fuel benefits or to a
                // report appears in neither list.
                _includedBusinessTripRecords = carSpecificationRecords.Where(rec => rec.FuelBenefitSpecificationId == _fuelBenefits.Id).ToList();
                _availableBusinessTripRecords = carSpecificationRecords.Where(rec => rec.FuelBenefitSpecificationId == null && rec.ExpenseReportId == null).ToList();

                _initalIncludedBusinessTripsList = carSpecificationRecords.Where(rec => rec.FuelBenefitSpecificationId == _fuelBenefits.Id).ToList();
                _initalAvailableBusinessTripsList = carSpecificationRecords.Where(rec => rec.FuelBenefitSpecificationId == null && rec.ExpenseReportId == null).ToList();
            }
        }

        /// <summary>
        /// Radio button handler for an available row: includes the tagged record, then redraws both
        /// tables.
        /// </summary>
        private async void HandleAddBusinessTrips(View view)
        {
            var tag = view.Tag as Tag;

            if (tag != null)
            {
                await HandleBusinessTripInFuelBenefits(tag.CarSpecificationId, tag.Expense, true);
            }

            PopulateData();
        }

        /// <summary>
        /// Radio button handler for an included row: removes the tagged record, then redraws both
        /// tables.
        /// </summary>
        private async void HandleRemoveBusinessTrips(View view)
        {
            var tag = view.Tag as Tag;

            if (tag != null)
            {
                await HandleBusinessTripInFuelBenefits(tag.CarSpecificationId, tag.Expense, false);
            }

            PopulateData();
        }

        private async void HandleAddAllBusinessTrips(object sender, EventArgs e)
        {
            _progressDlg.SetMessage(StringResourceAccessor.GetString("ADDING_ALL_BUSINESS_TRIPS_TO_FUEL_BENEFITS"));
            _progressDlg.Show();

            // Iterates over a copy because each call removes the record from
            // _availableBusinessTripRecords, and changing a List while enumerating it throws.
            IList<ExpenseRecord> list = new List<ExpenseRecord>(_availableBusinessTripRecords);
            foreach (var rec in list)
            {
                await HandleBusinessTripInFuelBenefits(rec.Id, rec, true);
            }

            PopulateData();

            _progressDlg.Dismiss();
            _progressDlg.SetMessage(StringResourceAccessor.GetString("LOADING"));
        }

        private async void HandleRemoveAllBusinessTrips(object sender, EventArgs e)
        {
            _progressDlg.SetMessage(StringResourceAccessor.GetString("REMOVING_ALL_BUSINESS_TRIPS_FROM_FUEL_BENEFITS"));
            _progressDlg.Show();

            // Works on a copy for the same reason: each removal changes
            // _includedBusinessTripRecords.
            IList<ExpenseRecord> list = new List<ExpenseRecord>(_includedBusinessTripRecords);
            foreach (var rec in list)
            {
                await HandleBusinessTripInFuelBenefits(rec.Id, rec, false);
            }

            PopulateData();

            _progressDlg.Dismiss();
            _progressDlg.SetMessage(StringResourceAccessor.GetString("LOADING"));
        }

        /// <summary>
        /// Row click handler: reloads the record and opens it when it still exists and is a car
        /// specification.
        /// </summary>
        private async void HandleClickExpense(View view)
        {
            var tag = view.Tag as Tag;

            if (tag != null && tag.Expense != null)
            {
                var expense = await Helpers.GetExpenseRecordAsync(this.SupportFragmentManager, this, tag.Expense.Id);
                if (expense != null)
                {
                    if (tag.Expense.Verification is CarSpecificationVerification)
                    {
                        ShowCarSpecification(tag.Expense);
                    }
                }
                else
                {
                    // When the record can no longer be loaded, the current report is checked too;
                    // if a report is set but can no longer be loaded, the transaction is closed
                    // and the screen finishes with Ok.
                    var expenseReport = _report == null ? null : await Helpers.GetExpenseReportAsync(this.SupportFragmentManager, this, _report.Id);
                    if (_report != null && expenseReport == null)
                    {
                        CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();

                        SetResult(Result.Ok);
                        Finish();
                    }
                }
            }
        }

        /// <summary>
        /// Opens a trip in MileageActivity with request code 26, first asking whether to restore a
        /// record marked DELETED.
        /// </summary>
        private async void ShowCarSpecification(ExpenseRecord record)
        {
            bool doNavigateToExpense = true;

            var task = new TaskCompletionSource<bool>();
            if (record.Status == StatusType.DELETED)
            {
                new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(
                    StringResourceAccessor.GetString("DELETED"), StringResourceAccessor.GetString("EXPENSE_MARKED_FOR_DELETION"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
                        {
                            // Confirming restores the record to NORMAL and writes it at once;
                            // declining cancels the navigation.
                            if (result.Result == DialogHelper.DialogResult.OK)
                            {
                                record.Status = StatusType.NORMAL;
                                record.IsChanged = false;
                                CoreFacade.Instance.UpdateExpenseRecord(record, true, true);
                                task.SetResult(true);
                            }
                            else
                                task.SetResult(false);
                        });

                doNavigateToExpense = await task.Task;
            }

            if (doNavigateToExpense == false)
                return;

            var intent = new Intent(this, typeof(MileageActivity));
            intent.PutExtra("param_expense_record_id", record.Id);
            intent.PutExtra("param_organization_id", _organizationId);

            intent.PutExtra("param_disable_organization_change", true);
            intent.PutExtra("param_disable_expensereport_change", true);
            intent.PutExtra("from_fuel_benefits", true);

            // The shared receipt is cleared and the shared report set before opening the trip.
            Application.TheApplication.Receipt = null;
            Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;

            StartActivityForResult(intent, 26);
        }

        /// <summary>
        /// Includes the business trip in the fuel benefits or removes it from them.
        /// </summary>
        private async Task<bool> HandleBusinessTripInFuelBenefits(string carSpecId, ExpenseRecord expense, bool include)
        {
            // The work runs on a new thread and the result comes back through the completion
            // source; include always resolves true, remove resolves false when the fuel benefits
            // hold no reference for the record.
            var tcs = new TaskCompletionSource<bool>();
            new Thread(new ThreadStart(() =>
                {
                    var validationErrors = new List<ValidateResponse>();

                    if (include)
                    {
                        // Add to fuel benefits
                        var reference = _fuelBenefits.CarSpecificationRecords.Find(rec => rec.Id == expense.Id);
                        // The lookup uses expense.Id while a new reference is built from
                        // carSpecId; both callers pass the record's own id, so later lookups find
                        // the reference.
                        expense.FuelBenefitSpecificationId = _fuelBenefits.Id;
                        expense.IsChanged = true;
                        // A record that was removed earlier still has its reference, flagged for
                        // deletion; including it again clears the flag instead of adding a second
                        // reference.
                        if (reference == null)
                        {
                            reference = new FuelBenefitCarSpecificationReference(carSpecId, false, _fuelBenefits.Identifier);
                            _fuelBenefits.CarSpecificationRecords.Add(reference);
                        }
                        else
                            reference.Delete = false;
                        SetDirty(true);

                        _includedBusinessTripRecords.Add(expense);
                        _availableBusinessTripRecords.Remove(expense);
                        tcs.SetResult(true);
                    }
                    else
                    {
                        // Remove from fuel benefits
                        var reference = _fuelBenefits.CarSpecificationRecords.Find(rec => rec.Id == expense.Id);
                        // The reference is kept and flagged Delete rather than taken out of the
                        // list; without a reference nothing changes and the lists stay as they
                        // are.
                        if (reference != null)
                        {
                            SetDirty(true);
                            reference.Delete = true;
                            expense.FuelBenefitSpecificationId = null;

                            _includedBusinessTripRecords.Remove(expense);
                            _availableBusinessTripRecords.Add(expense);
                            expense.IsChanged = true;

                            tcs.SetResult(true);
                        }
                        else
                        {
                            tcs.SetResult(false);
                        }
                    }
                })).Start();

            return await tcs.Task;
        }

        /// <summary>
        /// Writes one record with progress shown: the dialog is shown and dismissed on the UI
        /// thread, and the dirty flag is cleared after the update.
        /// </summary>
        private async Task<bool> UpdateCarSpecification(ExpenseRecord record)
        {
            var task = new TaskCompletionSource<bool>();
            try
            {
                Helpers.SafeRunOnUiThread(this, () =>
                      {
                          _progressDlg.Show();
                      });

                CoreFacade.Instance.UpdateExpenseRecord(record, false, true);

                Helpers.SafeRunOnUiThread(this, () =>
                      {
                          _progressDlg.Dismiss();
                      });

                SetDirty(false);

                task.SetResult(true);
            }
            catch (Exception exc)
            {
                Utilities.WriteLine("{0}", exc.Message);
            }
            return await task.Task;
        }

        /// <summary>
        /// When a sync touched this record, the record and its fuel benefits are reloaded from
        /// CoreFacade; the views are not rebuilt here, so the fields keep their text until the next
        /// save or redraw.
        /// </summary>
        private void HandleExpensesUpdated(object sender, UpdateFinishedEventArgs args)
        {
            if (!String.IsNullOrEmpty(_expenseRecordId) && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0
                && args.AffectedIdentifiers.Contains(_expenseRecord.Identifier))
            {
                ExpenseRecord record = CoreFacade.Instance.GetExpenseRecord(_expenseRecord.Id);
                if (record != null)
                {
                    _expenseRecord = record;
                    _fuelBenefits = _expenseRecord.FuelBenefitsSpecificationVerification;
                }
            }
        }

        /// <summary>
        /// Upload counterpart of HandleExpensesUpdated; it tests the loaded record's id instead of
        /// the id passed in at start.
        /// </summary>
        private void HandleExpensesUploaded(object sender, UploadFinishedEventArgs args)
        {
            if (!String.IsNullOrEmpty(_expenseRecord.Id) && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0
                   && args.AffectedIdentifiers.Contains(_expenseRecord.Identifier))
            {
                ExpenseRecord expenseRecord = CoreFacade.Instance.GetExpenseRecord(_expenseRecord.Id);
                if (expenseRecord != null)
                {
                    _expenseRecord = expenseRecord;
                    _fuelBenefits = _expenseRecord.FuelBenefitsSpecificationVerification;
                }
            }
        }

        private void HandleSynchronized(object sender, EventArgs e)
        {
            _syncHelper.Delegate(sender, e);
        }

        /// <summary>
        /// Redraws both tables, then shows each header button only when its list has entries;
        /// Invisible keeps the header's layout space.
        /// </summary>
        private void PopulateData()
        {
            PopulateAvailableBusinessTripsData();
            PopulateIncludedBusinessTripsData();

            if (_removeAllBtn != null)
            {
                _removeAllBtn.Visibility = _includedBusinessTripRecords != null && _includedBusinessTripRecords.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;
            }

            if (_addAllBtn != null)
            {
                _addAllBtn.Visibility = _availableBusinessTripRecords != null && _availableBusinessTripRecords.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;
            }
        }

        /// <summary>
        /// Sorts both lists newest first by verification date; a missing verification or date
        /// counts as DateTime.MinValue and sorts last. For example, dates 3 May, none and 9 May end
        /// up ordered 9 May, 3 May, none.
        /// </summary>
        private void SortBusinessTrips(bool sortIncludedSection = true, bool sortAvailableSection = true)
        {
            if (sortIncludedSection && _includedBusinessTripRecords != null)
            {
                _includedBusinessTripRecords.Sort(delegate (ExpenseRecord x, ExpenseRecord y)
                {
                    var xDate = DateTime.MinValue;
                    var yDate = DateTime.MinValue;

                    if (x.Verification != null)
                        if (x.Verification.Date.HasValue)
                            xDate = x.Verification.Date.Value;
                    if (y.Verification != null)
                        if (y.Verification.Date.HasValue)
                            yDate = y.Verification.Date.Value;

                    return yDate.CompareTo(xDate);
                });
            }

            if (sortAvailableSection && _availableBusinessTripRecords != null)
            {
                _availableBusinessTripRecords.Sort(delegate (ExpenseRecord x, ExpenseRecord y)
                {
                    var xDate = DateTime.MinValue;
                    var yDate = DateTime.MinValue;

                    if (x.Verification != null)
                        if (x.Verification.Date.HasValue)
                            xDate = x.Verification.Date.Value;
                    if (y.Verification != null)
                        if (y.Verification.Date.HasValue)
                            yDate = y.Verification.Date.Value;

                    return yDate.CompareTo(xDate);
                });
            }
        }

        /// <summary>
        /// Rebuilds the available table from the sorted list; each row gets an unchecked radio that
        /// includes the record, and a click on the row opens it.
        /// </summary>
        private void PopulateAvailableBusinessTripsData()
        {
            if (_availableBusinessTripsTl == null || _availableBusinessTripRecords == null)
                return;

            _availableBusinessTripsTl.RemoveAllViews();

            SortBusinessTrips(false, true);

            foreach (var record in _availableBusinessTripRecords)
            {
                var row = new TableRow(this);
                row.LayoutParameters = _rowLayoutMatchParent;

                var cell = LayoutInflater.Inflate(Resource.Layout.TableLayoutAvailableBusinessTrip, null);
                // Approved records get a disabled, Mercury-colored cell with no radio or row
                // handler, so they cannot be moved or opened from here.
                cell.Enabled = record.IsApproved ? false : true;

                if (!cell.Enabled)
                {
                    cell.SetBackgroundColor(new Color(ContextCompat.GetColor(this, Resource.Color.Mercury)));
                }

                RadioButton rb = cell.FindViewById<RadioButton>(Resource.Id.addRadioButton);
                rb.Checked = false;
                rb.Focusable = false;

                if (cell.Enabled)
                {
                    SetDispatcher(rb, record, HandleAddBusinessTrips);
                }
                else
                {
                    SetDispatcher(rb, record, null);
                }

                // ButtonDrawable exists only from API 23, so the radio is tinted with the
                // organization color only there; a color string that fails to parse leaves the
                // default tint.
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (_organization != null && _organization.AccentColor != null)
                    {
                        try
                        {
                            rb.ButtonDrawable.SetColorFilter(Color.ParseColor(_organization.AccentColor), PorterDuff.Mode.SrcIn);
                        }
                        catch
                        {

                        }
                    }
                }

                var iv = cell.FindViewById<ImageView>(Resource.Id.mileageCar);
                ProgressBar pb = cell.FindViewById<ProgressBar>(Resource.Id.mileageCarProgress);
                ExpenseCategory cat = record.GetExpenseCategory(_organization);

                if (cat != null)
                {
                    // The category icon is loaded asynchronously with the progress bar; without a
                    // category only the progress bar is hidden.
                    Helpers.BeginDownloadingImageAsync(Helpers.IsDarkMode() ? cat.InvertedIconUrl : cat.IconUrl, iv, true, pb);
                }
                else
                {
                    pb.Visibility = ViewStates.Gone;
                }

                if (cell.Enabled)
                {
                    SetDispatcher(cell, record, HandleClickExpense);
                }

                TextView tv = cell.FindViewById<TextView>(Resource.Id.mileageCarAmount);
                tv.SetText(record.Verification.AmountFormatted, TextView.BufferType.Normal);

                tv = cell.FindViewById<TextView>(Resource.Id.mileageCarDescription);
                // Records not marked completed get a suffix and red text as a warning.
                if (record.IsMarkedCompleted())
                {
                    tv.SetText(Helpers.FormatDescription(record), TextView.BufferType.Normal);
                }
                else
                {
                    tv.SetText(Helpers.FormatDescription(record) + " (" + StringResourceAccessor.GetString("EXPENSE_IS_NOT_MARKED_COMPLETED") + ")", TextView.BufferType.Normal);
                    tv.SetTextColor(Android.Graphics.Color.Red);
                }

                tv = cell.FindViewById<TextView>(Resource.Id.mileageCarDate);
                // Starts from the formatted minimum date and switches to the short date format
                // when the verification has a date.
                var dateString = Helpers.FormatDateTime(DateTime.MinValue, CoreFacade.Instance.Person?.Preferences);

                if (record.Verification.Date.HasValue)
                {
                    if (record.Verification.Date.HasValue)
                    {
                        dateString = record.Verification.Date.Value.ToString(Utilities.GetShortFormatDateTime());
                    }
                }
                tv.SetText(dateString, TextView.BufferType.Normal);


                iv = cell.FindViewById<ImageView>(Resource.Id.mileageCarReadonly);
                iv.Visibility = ViewStates.Gone;

                iv = cell.FindViewById<ImageView>(Resource.Id.mileageCarEdited);

                // Edited marker priority: in-memory and changed records get the unsaved icon and
                // deleted records the delete icon, checked in that order; otherwise the marker is
                // invisible.
                var editedVisibility = ViewStates.Visible;

                if (record.InMemory)
                {
                    iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_unsaved_36dp, 0, 0));
                }
                else if (record.Status == StatusType.DELETED)
                {
                    iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_delete_36dp, 0, 0));
                }
                else if (record.IsChanged)
                {
                    iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_unsaved_36dp, 0, 0));
                }
                else
                {
                    editedVisibility = ViewStates.Invisible;
                }

                iv.Visibility = editedVisibility;

                cell.LayoutParameters = _cellLayout;
                row.AddView(cell);

                _availableBusinessTripsTl.AddView(row);
            }
        }

        /// <summary>
        /// Rebuilds the included table like the available one, with checked radios that remove the
        /// record, and repairs missing car specification references first.
        /// </summary>
        private void PopulateIncludedBusinessTripsData()
        {
            if (_includedBusinessTripsTl == null || _includedBusinessTripRecords == null || _fuelBenefits == null)
                return;

            _includedBusinessTripsTl.RemoveAllViews();

            // A count mismatch triggers the repair. For example, three included trips with two
            // references add a reference for the first trip lacking one. After a removal, one trip
            // with two references (one flagged Delete) also mismatches, but no reference is
            // missing, so nothing is added.
            bool saveProgressive = _includedBusinessTripRecords.Count != _fuelBenefits.CarSpecificationRecords.Count;
            string lastCarSpecIdInProgressiveSave = null;

            if (saveProgressive) // if missing ids, we add them here for safety and beginning in save it will save all (but when saving expense it will create ids)
            {
                foreach (ExpenseRecord carSpecRecord in _includedBusinessTripRecords)
                {
                    if (saveProgressive && _fuelBenefits.CarSpecificationRecords.Where(csr => csr.Id == carSpecRecord.Id).Count() == 0)
                    {
                        var reference = new FuelBenefitCarSpecificationReference(carSpecRecord.Id, false, _fuelBenefits.Identifier);
                        _fuelBenefits.CarSpecificationRecords.Add(reference);

                        lastCarSpecIdInProgressiveSave = carSpecRecord.Id;
                        // At most one reference is added per pass, and its record id is kept so
                        // the drawing loop can save for that record.
                        break;
                    }
                }
            }

            SortBusinessTrips(true, false);

            foreach (var record in _includedBusinessTripRecords)
            {
                var row = new TableRow(this);
                row.LayoutParameters = _rowLayoutMatchParent;

                var cell = LayoutInflater.Inflate(Resource.Layout.TableLayoutAvailableBusinessTrip, null);
                cell.Enabled = record.IsApproved ? false : true;

                if (!cell.Enabled)
                {
                    cell.SetBackgroundColor(new Color(ContextCompat.GetColor(this, Resource.Color.Mercury)));
                }

                RadioButton rb = cell.FindViewById<RadioButton>(Resource.Id.addRadioButton);
                rb.Checked = true;
                rb.Focusable = false;

                if (cell.Enabled)
                {
                    SetDispatcher(rb, record, HandleRemoveBusinessTrips);
                }
                else
                {
                    SetDispatcher(rb, record, null);
                }

                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (_organization != null && _organization.AccentColor != null)
                    {
                        try
                        {
                            rb.ButtonDrawable.SetColorFilter(Color.ParseColor(_organization.AccentColor), PorterDuff.Mode.SrcIn);
                        }
                        catch
                        {

                        }
                    }
                }

                var iv = cell.FindViewById<ImageView>(Resource.Id.mileageCar);
                ProgressBar pb = cell.FindViewById<ProgressBar>(Resource.Id.mileageCarProgress);
                ExpenseCategory cat = record.GetExpenseCategory(_organization);

                if (cat != null)
                {
                    Helpers.BeginDownloadingImageAsync(Helpers.IsDarkMode() ? cat.InvertedIconUrl : cat.IconUrl, iv, true, pb);
                }
                else
                {
                    pb.Visibility = ViewStates.Gone;
                }

                if (cell.Enabled)
                {
                    SetDispatcher(cell, record, HandleClickExpense);
                }

                TextView tv = cell.FindViewById<TextView>(Resource.Id.mileageCarAmount);
                tv.SetText(record.Verification.AmountFormatted, TextView.BufferType.Normal);

                tv = cell.FindViewById<TextView>(Resource.Id.mileageCarDescription);
                if (record.IsMarkedCompleted())
                {
                    tv.SetText(Helpers.FormatDescription(record), TextView.BufferType.Normal);
                }
                else
                {
                    tv.SetText(Helpers.FormatDescription(record) + " (" + StringResourceAccessor.GetString("EXPENSE_IS_NOT_MARKED_COMPLETED") + ")", TextView.BufferType.Normal);
                    tv.SetTextColor(Android.Graphics.Color.Red);
                }

                tv = cell.FindViewById<TextView>(Resource.Id.mileageCarDate);
                var dateString = Helpers.FormatDateTime(DateTime.MinValue, CoreFacade.Instance.Person?.Preferences);

                if (record.Verification.Date.HasValue)
                {
                    if (record.Verification.Date.HasValue)
                    {
                        dateString = record.Verification.Date.Value.ToString(Utilities.GetShortFormatDateTime());
                    }
                }
                tv.SetText(dateString, TextView.BufferType.Normal);

                iv = cell.FindViewById<ImageView>(Resource.Id.mileageCarReadonly);

                iv.Visibility = ViewStates.Gone;

                iv = cell.FindViewById<ImageView>(Resource.Id.mileageCarEdited);
                var editedVisibility = ViewStates.Visible;

                if (record.InMemory)
                {
                    iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_unsaved_36dp, 0, 0));
                }
                else if (record.Status == StatusType.DELETED)
                {
                    iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_delete_36dp, 0, 0));
                }
                else if (record.IsChanged)
                {
                    // When the record whose reference was just added is marked changed, a save is
                    // started so the stored references include it; in that branch the marker image
                    // is not replaced.
                    if (saveProgressive && !string.IsNullOrEmpty(lastCarSpecIdInProgressiveSave) && lastCarSpecIdInProgressiveSave == record.Id)
                    {
                        // A good idea is to save the fuel benefits here in order to make sure the file with all car specification ids is correct.
                        SaveFuelBenefits();
                    }
                    else
                    {
                        iv.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_unsaved_36dp, 0, 0));
                    }
                }
                else
                {
                    editedVisibility = ViewStates.Invisible;
                }

                iv.Visibility = editedVisibility;

                cell.LayoutParameters = _cellLayout;
                row.AddView(cell);

                _includedBusinessTripsTl.AddView(row);
            }
        }

        /// <summary>
        /// Header of the available table with an add-all button; for an archived transaction report
        /// the text turns gray.
        /// </summary>
        private void SetupAvailableBusinessTripsHeaderUI()
        {
            var outerHeaderView = LayoutInflater.Inflate(Resource.Layout.TableLayoutHeaderWithButton, this._root, false);
            outerHeaderView.FindViewById<TextView>(Resource.Id.headerTextView).SetText(StringResourceAccessor.GetString("AVAILABLE_BUSINESS_TRIPS").ToUpper(), TextView.BufferType.Normal);
            _addAllBtn = (Button)outerHeaderView.FindViewById(Resource.Id.headerButton);
            _addAllBtn.SetText(StringResourceAccessor.GetString("ADD_ALL"), (TextView.BufferType.Normal));
            _addAllBtn.SetBackgroundColor(Color.Transparent);

            if (CoreFacade.Instance.ExpenseReportTransaction != null && CoreFacade.Instance.ExpenseReportTransaction.Report != null && CoreFacade.Instance.ExpenseReportTransaction.Report.Status == StatusType.ARCHIVED)
            {
                _addAllBtn.SetTextColor(Color.Gray);
            }
            else
            {
                _addAllBtn.Enabled = true;
            }

            // Hidden but still taking space when no records are available; PopulateData updates
            // this after every change.
            _addAllBtn.Visibility = _availableBusinessTripRecords != null && _availableBusinessTripRecords.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;

            _root.AddView(outerHeaderView);
        }

        /// <summary>
        /// Header of the included table with a remove-all button, set up the same way as the
        /// available header.
        /// </summary>
        private void SetupIncludedBusinessTripsHeaderUI()
        {
            var outerHeaderView = LayoutInflater.Inflate(Resource.Layout.TableLayoutHeaderWithButton, this._root, false);
            outerHeaderView.FindViewById<TextView>(Resource.Id.headerTextView).SetText(StringResourceAccessor.GetString("INCLUDED_BUSINESS_TRIPS").ToUpper(), TextView.BufferType.Normal);
            _removeAllBtn = (Button)outerHeaderView.FindViewById(Resource.Id.headerButton);
            _removeAllBtn.SetText(StringResourceAccessor.GetString("REMOVE_ALL"), (TextView.BufferType.Normal));
            _removeAllBtn.SetBackgroundColor(Color.Transparent);

            if (CoreFacade.Instance.ExpenseReportTransaction != null && CoreFacade.Instance.ExpenseReportTransaction.Report != null && CoreFacade.Instance.ExpenseReportTransaction.Report.Status == StatusType.ARCHIVED)
            {
                _removeAllBtn.SetTextColor(Color.Gray);
            }
            else
            {
                _removeAllBtn.Enabled = true;
            }

            _removeAllBtn.Visibility = _includedBusinessTripRecords != null && _includedBusinessTripRecords.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;

            _root.AddView(outerHeaderView);
        }

        /// <summary>
        /// Writes a value to the custom field with the given key; a key with no definition is
        /// ignored.
        /// </summary>
        private void SetCustomDimensionValue(string dimensionKey, string value)
        {
            var expenseReportCustomFieldDefinition = CoreFacade.Instance.GetCustomFieldByKey(dimensionKey);

            if (expenseReportCustomFieldDefinition != null)
            {
                CoreFacade.Instance.SetValue(expenseReportCustomFieldDefinition, value);
            }
        }

        /// <summary>
        /// Prefills the previous odometer end field from the fuel benefits only when the record has
        /// no value for that key yet and a definition exists.
        /// </summary>
        private void UpdateOdometerEndPreviousMonthValue()
        {
            var odometerEndPrevMonthKey = "odometer.end.previously";

            var odometerEndPrevMonth = _expenseRecord.CustomFieldValues.Find(cfv => cfv.Key == odometerEndPrevMonthKey);

            var prevEndPreviousMonthDef = CoreFacade.Instance.GetCustomFieldByKey(odometerEndPrevMonthKey);

            if (odometerEndPrevMonth == null)
            {
                if (_fuelBenefits.OdometerEndPrev != null && prevEndPreviousMonthDef != null)
                {
                    SetCustomDimensionValue(odometerEndPrevMonthKey, _fuelBenefits.OdometerEndPrev.ToString());
                    UpdateVisualValueOfField(prevEndPreviousMonthDef.Id, _fuelBenefits.OdometerEndPrev.ToString());

                    // Clearing dirty afterwards keeps this prefill from counting as a user edit,
                    // so the save item stays hidden.
                    SetDirty(false);
                    _isDirty = false;
                }
            }
        }

        /// <summary>
        /// Total is end minus start, stored on the fuel benefits verification and on the record's
        /// verification, then written to the odometer.total field and its view when that field is
        /// defined. For example, start 1200 and end 1350 give 150.
        /// </summary>
        private void UpdateOdometerTotal(string odometerStart, string odometerEnd)
        {
            var diff = Helpers.StringToDouble(odometerEnd) - Helpers.StringToDouble(odometerStart);

            _expenseRecord.FuelBenefitsSpecificationVerification.OdometerTotal = diff;
            (_expenseRecord.Verification as FuelBenefitsSpecificationVerification).OdometerTotal = diff;

            var odometerTotalDef = CoreFacade.Instance.GetCustomFieldByKey("odometer.total");

            if (odometerTotalDef != null)
            {
                CoreFacade.Instance.SetValue(odometerTotalDef, diff.ToString());

                UpdateVisualValueOfField(odometerTotalDef.Id, diff.ToString());
            }
        }

        /// <summary>
        /// Updates the text shown by a custom field view: the view is looked up by definition id,
        /// and its tag must hold a TextInputLayout as sub view; any other view is left untouched.
        /// </summary>
        private void UpdateVisualValueOfField(string defintionId, string value)
        {
            View v = _customViews[defintionId] as View;
            if (v != null && v.Tag != null)
            {
                CustomFieldDefinitionTag cfdTag = v.Tag as CustomFieldDefinitionTag;
                if (cfdTag != null)
                {
                    var textInputLayout = cfdTag.SubView as TextInputLayout;
                    if (textInputLayout != null)
                    {
                        textInputLayout.EditText.Text = value;
                    }
                }
            }
        }

        /// <summary>
        /// Creates one trip table: all columns stretch to the width, and the first column may
        /// shrink so long text does not push the table wider.
        /// </summary>
        private TableLayout CreateBusinessTripsTableUI()
        {
            TableLayout table = new TableLayout(this);
            table.ShowDividers = ShowDividers.Beginning;
            table.StretchAllColumns = true;
            table.SetColumnShrinkable(0, true);
            table.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

            return table;
        }


        #region IJintScriptCallback

        /// <summary>
        /// Allows every property change the script requests.
        /// </summary>
        public bool BeforePropertyChanged(object[] definitions)
        {
            return true;
        }

        #endregion

        #region View.IOnTouchListener

        /// <summary>
        /// Touch handling is delegated to the helper; its callback sets the touched list field to a
        /// value with null id, null value and sort order -1, then marks the screen dirty.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            CustomFieldDefinitionTag tag = v.Tag as CustomFieldDefinitionTag;
            return CustomFieldHelper.OnTouch(v, e, (arg1, arg2) =>
                {
                    CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition,
                        new CustomFieldValueTag() {Id = null, Value = null, SortOrder = -1});
                    SetDirty(true);
                    return 1;
                });
        }

        #endregion

        #region Activity implementation

        /// <summary>
        /// A dirty screen asks before leaving; otherwise the result is Ok with the record id, and
        /// the report identifier when a report is current, after a save, or Canceled when nothing
        /// was saved.
        /// </summary>
        public override void OnBackPressed()
        {
            if (_isDirty)
            {
                new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(
                    StringResourceAccessor.GetString("WARNING"),
                    StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), (result) =>
                {
                    // Only CANCEL keeps the user here; any other answer discards the edits and
                    // leaves with Canceled.
                    if (result.Result == DialogHelper.DialogResult.CANCEL)
                        return;

                        SetResult(Result.Canceled);
                        base.OnBackPressed();
                    });
            }
            else if (this._hasChanged)
            {
                var intent = new Intent();
                intent.PutExtra("param_expenserecord_changed", true);
                intent.PutExtra("param_expense_record_id", _expenseRecord.Id);
                if (_report != null)
                {
                    intent.PutExtra("param_exense_report_id", _report.Identifier);
                }
                SetResult(Result.Ok, intent);
                base.OnBackPressed();
            }
            else
            {
                SetResult(Result.Canceled);
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// The edit item is hidden when the screen stays read-only; in read-only mode it shows the
        /// edit icon, in edit mode the save icon, visible only while the screen is dirty.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            _menu = menu;

            new MenuInflater(this).Inflate(Resource.Menu.ExpenseRecordMenu, menu);

            var item = menu.FindItem(Resource.Id.ExpenseRecordMenuItemEdit);
            if (_stayReadonly)
            {
                item.SetVisible(false);
            }
            else
            {
                if (_readonly)
                {
                    item.SetIcon(Resource.Drawable.ic_edit_36dp);
                    item.SetTitle(StringResourceAccessor.GetString("EDIT"));
                }
                else
                {
                    item.SetIcon(Resource.Drawable.ic_save_36dp);
                    item.SetTitle(StringResourceAccessor.GetString("SAVE"));
                    item.SetVisible(_isDirty);
                }

            }

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Home behaves like back; the edit item uses the same toggle as the save button, saving
        /// and leaving only from a dirty edit mode.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            else if (item.ItemId == Resource.Id.ExpenseRecordMenuItemEdit)
            {
                if (!_readonly)
                {
                    _readonly = !_readonly;
                    if (_isDirty)
                    {
                        _isDirty = false;
                        _hasChanged = true;
                        SaveFuelBenefitsAndExit();
                    }
                }
                else
                {
                    _readonly = !_readonly;
                    InvalidateOptionsMenu();

                }

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Lists are rebuilt from storage before redrawing, so changes made on another screen show
        /// up when this one returns to the front.
        /// </summary>
        protected override void OnResume()
        {
            HandleBusinessTripsLists();

            PopulateData();

            base.OnResume();
        }

        #endregion

        #region IJintScriptCallback implementation

        /// <summary>
        /// Optionally copies the screen's values into the record first, then serializes the whole
        /// record for the script engine; includeImages has no effect here.
        /// </summary>
        public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true)
        {
            if (populateContainerObject)
                CoreFacade.Instance.PopulateContainer(_expenseRecord);
            return com.torrolix.mobile.core.SAL.Helpers.SerializeAll(_expenseRecord);
        }

        /// <summary>
        /// Script confirmations and externally loaded receipts have no effect on this screen.
        /// </summary>
        public void Confirm(string definitionId, string dialogText)
        {
        }

        public void ExternalReceiptLoaded(object receipt)
        {
        }
        #endregion

        #region View.IOnClickListener implementation

        /// <summary>
        /// Single click entry for trip rows and radios; views without a Tag or with a cleared
        /// handler do nothing.
        /// </summary>
        public void OnClick(View v)
        {
            var tag = v.Tag as Tag;
            if (tag != null)
            {
                if (tag.Dispatch != null)
                {
                    tag.Dispatch(v);
                }
            }
        }

        #endregion

        #region AdapterView.IOnItemClickListener implementation

        /// <summary>
        /// The item click is delegated to the helper; its callback stores the chosen list value for
        /// the clicked field and marks the screen dirty.
        /// </summary>
        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            CustomFieldDefinitionTag tag = view.Tag as CustomFieldDefinitionTag;
            CustomFieldHelper.OnItemClick(parent, view, position, id, (def, tag2) =>
                {
                    CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, tag2);
                    SetDirty(true);
                    return 1;
                });
        }

        #endregion

        /// <summary>
        /// Script change notifications are passed to the helper together with the custom field
        /// views so it can refresh them.
        /// </summary>
        public void PropertyChanged(object[] definitions)
        {
            CustomFieldHelper.PropertyChanged(definitions, this, _customViews);
        }

        public void PropertyStatusChanged(object[] definitions)
        {
            CustomFieldHelper.PropertyStatusChanged(definitions, this, _customViews);
        }
    }
}

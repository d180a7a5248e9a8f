/*
 * Shows and edits one mileage expense record, whether new or already stored. OnCreate reads ids
 * from the intent or the restored bundle and loads the record. It then takes the car types, rates,
 * currency and distance unit from the category and the expense management service, and fills the
 * form values from the record or from fleet management trips before calling CreateView. Each edit
 * writes back into the string fields, recomputes the total where a rate applies and calls
 * SetDirty, which drives the Save item. Saving validates, copies the strings into the record, adds
 * or updates it and leaves through OnBackPressed, while route picking runs through
 * MileageRouteLocations and WaitForRouteTask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.OS;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using Android.Text;
using Android.Support.Design.Widget;
using Service = com.torrolix.mobile.core.BL.Service;

namespace com.torrolix.mobile.droid {
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class MileageActivity : BaseAppcompatActivity, IJintScriptCallback, View.IOnTouchListener, AdapterView.IOnItemClickListener {

        /// <summary>
        /// Form values are kept as the text shown in the fields and are parsed with
        /// Helpers.StringToDouble only when a total is recomputed or the record is saved.
        /// </summary>
        protected string									_mileage_destination;
		protected string									_mileage_distance_km;
		/// <summary>
		/// Amount per distance unit; _mileage_sum below is always recomputed as distance times this
		/// rate.
		/// </summary>
		protected string									_mileage;
		protected string									_mileage_sum;
		protected string									_mileage_description;
        protected string                                    _currency;

		protected string									_organization_id;
		protected string                                    _expenseReportIdDefault;
		protected string                                    _distanceHint;
		protected string									_accountId;
        protected string                                    _categoryId;
        protected string                                    _expenseRecordId;
        /// <summary>
        /// The report the record will be saved into; null means no report. It changes when the user
        /// picks from the report dialog.
        /// </summary>
        protected ExpenseReport								_report;
		/// <summary>
		/// The report at open time; SaveMileage uses it with _expenseReportIdDefault to tell
		/// whether the record was taken out of a report.
		/// </summary>
		protected ExpenseReport								_reportIn;

		/// <summary>
		/// Ongoing reports, excluding those where IsFtg is set or that hold rejected records; while
		/// this stays null the report field is not built.
		/// </summary>
		protected System.Collections.Generic.IList<ExpenseReport> _ongoingExpenseReports;
		protected AccountingNumber[] _accountNumbers;
        protected string[] _accountNumberNames;

		/// <summary>
		/// Copied to OverrideAutomaticAccounting on save and used to pick the accounting menu
		/// title.
		/// </summary>
		protected bool										_manual_accounting;
        protected string                                    _taxFreeAccountingNumberId;
        protected string                                    _taxableAccountingNumberId;
        protected string                                    _taxAccountingNumberId;
		protected bool										_showOverrideAccountingMenu;

		/// <summary>
		/// Category car type marked IsDefault, replaced by the type last chosen in the picker when
		/// that one is found in preferences.
		/// </summary>
		protected MileageCarType							_defaultCarType;

		/// <summary>
		/// Trips handed over through the application object; when present they prefill a new
		/// record.
		/// </summary>
		protected List<FleetManagementTrip>                 _fleetManagementTrips;
		protected string                                    _fuelBenefitsId;

		protected TextInputLayout                           _tilExpenseReport;
		protected TextInputLayout                           _tilDate;
		protected TextInputLayout                           _tilDestination;
		protected TextInputLayout                           _tilDescription;
		protected TextInputLayout                           _tilDistance;
		protected TextInputLayout                           _tilCarType;
		protected TextInputLayout                           _tilMileage;
		protected TextInputLayout                           _tilMileageSum;

		protected IMenu                                     _menu;
		/// <summary>
		/// _readonly toggles with the edit/save item, while _stayReadonly hides the edit, delete
		/// and accounting items altogether.
		/// </summary>
		protected bool										_readonly;
		protected bool										_stayReadonly;
        protected bool                                      _newRecord;
        /// <summary>
        /// _isDirty marks unsaved edits and decides Save visibility and the discard prompt;
        /// _hasChanged marks something already persisted, so going back returns Ok.
        /// </summary>
        protected bool										_isDirty;
		protected bool										_hasChanged;
        protected bool                                      _disableExpenseReportChange;
        protected bool                                      _newReportWasCreated;

		/// <summary>
		/// Guard flags stop CreateView from attaching a second handler to a field; the accounting
		/// menu item resets them all before rebuilding, because the rebuilt views are new and carry
		/// no handlers.
		/// </summary>
		protected bool										_editDateHandlerSet;
		protected bool										_editDescriptionHandlerSet;
        protected bool                                      _editCarTypeHandlerSet;
		protected bool										_editDestinationHandlerSet;
		protected bool										_editDistanceHandlerSet;
		protected bool										_editMileageHandleSet;
        protected bool                                      _editExpenseReportHandleSet;
        
		protected bool										_parentIsFuelBenefits;
        private double _defaultAmountPerDistance;
        private bool _amountPerDistanceEditable = true;

        /// <summary>
        /// Starts as a blank record so code that reads CarSpecificationVerification has an instance
        /// before OnCreate loads or replaces it.
        /// </summary>
        protected ExpenseRecord _expenseRecord = new ExpenseRecord();

        /// <summary>
        /// Holds the custom field controls built by CustomFieldHelper, which the script callbacks
        /// update; it is cleared before a full rebuild.
        /// </summary>
        private readonly Hashtable _customViews = new Hashtable();

		protected LinearLayout _root;

        TableLayout.LayoutParams _lpTableLayoutFullWidth = new TableLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        TableRow.LayoutParams _lpTableRowFullWidth = new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        TableLayout _accountsTableLayout;
		View _header;
		ImageView _addAccountButton;

		/// <summary>
		/// Indeterminate, non-cancelable dialog shown only while custom fields are validated in
		/// SaveMileage.
		/// </summary>
		ProgressDialog _progressDlg;
		/// <summary>
		/// Created once in OnCreate and re-added at the top of the form by every CreateView call.
		/// </summary>
		WebView _webViewRoute;

        /// <summary>
        /// The car type field shows empty text whenever the integer value of this enum is -1.
        /// </summary>
        protected MileageCarTypeEnum                        _carType = MileageCarTypeEnum.UNKNOWN;
        /// <summary>
        /// Parallel lists filled in the same loop: index i of _carTypeRemunerations is the rate of
        /// _carTypesActive[i], and both pickers rely on this pairing.
        /// </summary>
        protected List<MileageCarTypeEnum>                  _carTypesActive = new List<MileageCarTypeEnum>();
        protected List<string>                              _carTypeRemunerations = new List<string>();

        /// <summary>
        /// Static, so it is shared by all instances; set in OnCreate from the service. It selects
        /// the form layout in CreateView and where WaitForRouteTask stores the distance.
        /// </summary>
        public static bool UseNewMileage {get; set;}
        protected CarSpecificationVerification.DistanceUnitType _distanceUnitType;
        /// <summary>
        /// Comma-joined ids of the fleet management trips, stored on the verification at save time.
        /// </summary>
        protected string                                    _fleetManagementTripsIDs = "";
        /// <summary>
        /// Stored in UTC and converted with Utilities.ToLocalTime only for display.
        /// </summary>
        protected DateTime                                  _travel_date = DateTime.UtcNow;
        /// <summary>
        /// Set by CreateView to the same reference as _expenseRecord and passed to the custom field
        /// controls in the new mileage layout.
        /// </summary>
        public ExpenseRecord                                OriginalExpenseRecord { get; set; }
        public static string PARAM_DESTINATION          = "param_destination";
		public static string PARAM_DISTANCE_KM          = "param_distance_km";
		public static string PARAM_MILEAGE              = "param_mileage";
		public static string PARAM_MILEAGE_SUM          = "param_mileage_sum";
		public static string PARAM_MILEAGE_DESCRIPTION  = "param_mileage_description";

        /// <summary>
        /// Source of temporary Accounting identifiers; each use takes the value and then
        /// decrements, giving -1, -2, -3 and so on.
        /// </summary>
        protected int                                       _unique_account_id = -1;

        /// <summary>
        /// Preferences key under which the enum name of the last picked car type is stored.
        /// </summary>
        protected static string PREV_CARTYPE_SEL_ENUM_KEY = "PREV_CARTYPE_SEL_ENUM_KEY";

        /// <summary>
        /// Derives from Java.Lang.Object so an instance can be stored in an Android view's Tag.
        /// </summary>
        protected class Tag : Java.Lang.Object {
            public View Parent { get; set; }
            public BaseViewItem BaseView { get; set; }
            public Accounting Accounting { get; set; }
        }

        /// <summary>
        /// async void: the record load is awaited, and CreateView runs only after every state field
        /// below has been set.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            // An unauthenticated state already recorded ends the activity before anything else is
            // set up.
            if (Application.TheApplication.GotUnAuthenticationEvent) {
                Finish();
                return;
            }
            // Removed again in OnDestroy; the handler only finishes the activity.
            Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

			// Cleared in OnDestroy, so the same trips do not prefill the next mileage record.
			_fleetManagementTrips = Application.TheApplication.FleetManagementTrips;

			_progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progressDlg.Indeterminate = true;
			_progressDlg.SetCancelable(false);
			_progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA", null));
			

			// Slim dividers separate the rows, except in dark mode where they are switched off.
			SetContentView(Resource.Layout.parent_root);
			_root = FindViewById<LinearLayout>(Resource.Id.content);
			_root.ShowDividers = Android.Widget.ShowDividers.Middle;
            _root.SetDividerDrawable(Resources.GetDrawable(Resource.Drawable.divider_slim_listview));
            if(Helpers.IsDarkMode()) {
                _root.ShowDividers = Android.Widget.ShowDividers.None;
            }
			_webViewRoute = (WebView)LayoutInflater.Inflate(Resource.Layout.webview_route, null);
			_webViewRoute.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            WebViewSettingsHelper.SetDefaultValuesForWebView(_webViewRoute);

            // A script engine is pushed only inside an active report transaction, and OnDestroy
            // pops under the same condition; the callback and container type route custom field
            // script events to this activity.
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction) {
                CoreFacade.Instance.PushJintEngine();
            }
            CoreFacade.Instance.SetJintCallback(this);
            CoreFacade.Instance.SetContainer(CustomFieldContainerType.MILEAGE);

			

			// A fresh start reads the intent extras, while a restart reads the same keys back from
			// the bundle written by OnSaveInstanceState.
			if (savedInstanceState == null) {
				_organization_id = Intent.GetStringExtra("param_organization_id");

				_accountId = Intent.GetStringExtra("param_account_id");
                _categoryId = Intent.GetStringExtra("param_category_id");

				_taxAccountingNumberId = Intent.GetStringExtra("param_tax_account_number_selected");
				_expenseRecordId = Intent.GetStringExtra("param_expense_record_id");
				        
                _stayReadonly = Intent.GetBooleanExtra("param_stay_readonly", false);

                _parentIsFuelBenefits = Intent.GetBooleanExtra("from_fuel_benefits", false);

                _fuelBenefitsId = Intent.GetStringExtra("fuel_benefits_id");
                if(!String.IsNullOrEmpty(_expenseRecordId)) {
                    _expenseRecord = CoreFacade.Instance.GetExpenseRecord(_expenseRecordId);
                    // The stored record is fetched by id; if none comes back the activity is
                    // canceled and closed before any view is built.
                    if((_expenseRecord = await Helpers.GetExpenseRecordAsync(SupportFragmentManager, this, _expenseRecordId)) == null) {
                        SetResult(Result.Canceled);
                        Finish();
                        return;
                    }
                }

			}
			else {
                // Restored strings default to empty text rather than null, except
                // fuel_benefits_id.
                _organization_id = savedInstanceState.GetString("param_organization_id", "");
				_accountId = savedInstanceState.GetString("param_account_id", "");
				_categoryId = savedInstanceState.GetString("param_category_id", "");
				_taxAccountingNumberId = savedInstanceState.GetString("param_tax_account_number_selected", "");
				_expenseRecordId = savedInstanceState.GetString("param_expense_record_id", "");
				_stayReadonly = savedInstanceState.GetBoolean("param_stay_readonly", false);
                _parentIsFuelBenefits = savedInstanceState.GetBoolean("from_fuel_benefits", false);
                _fuelBenefitsId = savedInstanceState.GetString("fuel_benefits_id");
                if (!String.IsNullOrEmpty(_expenseRecordId)) {
                    _expenseRecord = CoreFacade.Instance.GetExpenseRecord(_expenseRecordId);
                    if ((_expenseRecord = await Helpers.GetExpenseRecordAsync(SupportFragmentManager, this, _expenseRecordId)) == null) {
                        Finish();
                        return;
                    }
                }
			}
            
            // Home currency is the fallback; it is replaced by the service base currency when an
            // expense management service exists.
            _currency = CoreFacade.Instance.Person.HomeCurrency;

			// The value returned by GetOrganization is kept in pk, which CreateView and the save
			// validation read later.
			pk = CoreFacade.Instance.GetOrganization(_organization_id);
			// The category comes from the intent's category id when one is given, otherwise from
			// the loaded record.
			var category = ExpenseRecord.GetExpenseCategory(_organization_id, !String.IsNullOrEmpty(_categoryId) ? _categoryId : _expenseRecord?.CategoryId);

            Service service = null;
			if(pk != null && pk.Services != null) {
                // Re-applies the theme when the accent color differs from the primary color
                // resource, comparing them after dropping three leading characters from the
                // resource and one from the accent; it also re-applies on SDK levels below 21.
                if (!string.IsNullOrEmpty(pk.AccentColor) && (Resources.GetString(Resource.String.primary_color).Substring(3) != pk.AccentColor.Substring(1) || (int)Build.VERSION.SdkInt < 21)) {
                    SetTheme(Resource.Style.SparaKvittot_Theme7_Back);
                }
                // With no expense management service, car types, service currency and distance
                // unit are all skipped, and UseNewMileage ends up false.
                service = pk.Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
				if(service != null) {
	
					if(String.IsNullOrEmpty(_expenseRecordId) && category != null)
						_manual_accounting = category.ShowAccounting;
					else
					if(_expenseRecord != null)
						_manual_accounting = _expenseRecord.OverrideAutomaticAccounting;
					else
						_manual_accounting = true;
                    _manual_accounting = false;
					// Taxable and tax-free accounting numbers come from the category and seed the
					// new-record accountings below.
					if(category != null) {
						_taxableAccountingNumberId = category.TaxableAccountingNumberId;
						_taxFreeAccountingNumberId = category.TaxFreeAccountingNumberId;

						// Only active types enter the picker lists, but IsDefault is checked on
						// every type; if several are marked, the last one wins.
						if(category.CarTypes != null) {
							foreach(var ct in category.CarTypes) {
								if(ct.Active) {
									_carTypesActive.Add(ct.CarType);
									_carTypeRemunerations.Add(ct.Remuneration.ToString());
								}
								if(ct.IsDefault)
									_defaultCarType = ct;
							}
							// A previously picked type, matched by its enum name, overrides the
							// category default; the search covers all category types, not only
							// active ones.
							var carTypeId = ApplicationPreferencesFactory.Preferences(this).GetString(PREV_CARTYPE_SEL_ENUM_KEY);
							if(!String.IsNullOrEmpty(carTypeId)) {
								var ct = category.CarTypes.Find(t => t.CarType.ToString() == carTypeId);
								if(ct != null) {
									_defaultCarType = ct;
								}
							}
						}
                    }
					// The service's base currency, distance unit and rate editability override the
					// defaults.
					_currency = service.ExpenseBaseCurrency;
                    _distanceUnitType = service.DefaultDistanceUnit;
                    _amountPerDistanceEditable = service.AmountPerDistanceUnitIsEditable;
				}

			}

			if(pk != null) {
				// The list is rebuilt on every OnCreate; with pk null it stays null and the report
				// field is not shown.
				_ongoingExpenseReports = CoreFacade.Instance.GetOngoingExpenseReports(pk.Id).Where(r => !r.IsFtg && !r.HasRejectedExpenseRecords).ToList();
			}
			
			if(String.IsNullOrEmpty(_expenseRecordId)) {
				// Collects Accounting entries for the account passed in the intent and for the
				// taxable, tax-free and tax accounting numbers, each with the next negative
				// Identifier.
				List<Accounting> accountings = new List<Accounting>();
				Accounting accounting = null;
                if(!String.IsNullOrEmpty(_accountId) && _accountNumbers != null) {
					var accountingNumber = _accountNumbers.FirstOrDefault(a => a.Id == _accountId);
					if( accountingNumber != null ) {
						accounting = new Accounting();
						accounting.Comment = accountingNumber.Text;
						accounting.AccountingNumberId = accountingNumber.Id;
                        accounting.Identifier = _unique_account_id--;
						accountings.Add(accounting);
					}
				}


                if (_taxableAccountingNumberId != null) {
					var accountingNumber = CoreFacade.Instance.GetAccountingNumber(_taxableAccountingNumberId);
					if(accountingNumber != null) {
						accounting = new Accounting();
						accounting.Comment = accountingNumber.Text;
						accounting.AccountingNumberId = accountingNumber.Id;
						accounting.Identifier = _unique_account_id--;
						accountings.Add(accounting);
					}
				}
                if (_taxFreeAccountingNumberId != null) {
                    var accountingNumber = CoreFacade.Instance.GetAccountingNumber(_taxFreeAccountingNumberId);
                    if (accountingNumber != null) {
                        accounting = new Accounting();
                        accounting.Comment = accountingNumber.Text;
                        accounting.AccountingNumberId = accountingNumber.Id;
                        accounting.Identifier = _unique_account_id--;
                        accountings.Add(accounting);
                    }
                }

                if (_taxAccountingNumberId != null) {
					var accountingNumber = CoreFacade.Instance.GetAccountingNumber(_taxAccountingNumberId);
					if(accountingNumber != null) {
						accounting = new Accounting();
						accounting.Comment = accountingNumber.Text;
						accounting.AccountingNumberId = accountingNumber.Id;
						accounting.Identifier = _unique_account_id--;
						accountings.Add(accounting);
					}
				}

                // A new record starts editable, gets a verification prepared for this
                // organization, category and unit, and starts in the application's current report.
                _newRecord = true;

				_readonly = false;
				_expenseRecord = new ExpenseRecord();
                CoreFacade.Instance.PrepareCarSpecificationVerification(_expenseRecord, _organization_id, _categoryId, _distanceUnitType);
				_report = _reportIn = Application.TheApplication.ExpenseReport;

                // Rate choice: the default car type if set, else the first active type. With
                // active types A at 2.5 and B at 1.8 and no default, A is chosen and _mileage
                // becomes "2.5".
                if (_carTypesActive != null && _carTypesActive.Count > 0) {
                    if (_defaultCarType != null) {
                        _carType = _defaultCarType.CarType;
                        _mileage = _defaultCarType.Remuneration.ToString();
                        _defaultAmountPerDistance = _defaultCarType.Remuneration;
                    } else {
                        _carType = _carTypesActive[0];
                        _mileage = category.CarTypes.First(t => t.Active).Remuneration.ToString();
                        _defaultAmountPerDistance = category.CarTypes.First(t => t.Active).Remuneration;
                    }
                }

                // Fleet trips prefill the record and mark it dirty, so Save shows at once. The
                // distance is the sum of the trip distances, a null distance adding 0, and each
                // trip adds one description line.
                if (_fleetManagementTrips != null && _fleetManagementTrips.Count > 0) {
                    SetDirty( true);
                    double distanceTot = 0;
                    List<string> tripIds = new List<string>();
                    foreach(var trp in _fleetManagementTrips) {
                        tripIds.Add(trp.TripId);
                        if(trp.Distance.HasValue)
                            distanceTot += trp.Distance.Value;
                        _mileage_description += $"{trp.StartAddress} - {trp.EndAddress} ({trp.Distance} {(trp.DistanceUnit == CarSpecificationVerification.DistanceUnitType.MILES ? StringResourceAccessor.GetString("MILES") : StringResourceAccessor.GetString("KM"))})\n";
                    }
                    _fleetManagementTripsIDs = String.Join(",",tripIds);
                    // Destination and car type come from the first trip, the date from the last
                    // trip's StartDate or now. With trips of 12 and 30 and a rate of 2.5, the
                    // distance is "42" and the sum "105".
                    _mileage_destination = _fleetManagementTrips[0].EndAddress;
                    _mileage_distance_km = distanceTot.ToString();
                    _travel_date = _fleetManagementTrips[_fleetManagementTrips.Count - 1].StartDate.HasValue ? _fleetManagementTrips[_fleetManagementTrips.Count - 1].StartDate.Value : DateTime.UtcNow;
                    _carType = _fleetManagementTrips[0].CarType;
                    _mileage_sum = (distanceTot * _defaultAmountPerDistance).ToString();
                }
            }
			else {
				// For an existing record, the verification is prepared without organization or
				// category and the form values are copied from it.
				if(_expenseRecord != null) {
                    CoreFacade.Instance.PrepareCarSpecificationVerification(_expenseRecord, null, null, CarSpecificationVerification.DistanceUnitType.KM);
					_mileage_destination = _expenseRecord.CarSpecificationVerification.Destination;
					_mileage_distance_km = _expenseRecord.CarSpecificationVerification.Distance.ToString();
					// _defaultAmountPerDistance is only assigned in the new-record branch, so here
					// a missing rate shows as "0".
					_mileage = _expenseRecord.CarSpecificationVerification.AmountPerDistanceUnit.HasValue ? _expenseRecord.CarSpecificationVerification.AmountPerDistanceUnit.Value.ToString() : _defaultAmountPerDistance.ToString();
					_mileage_sum = _expenseRecord.CarSpecificationVerification.Amount.HasValue ? _expenseRecord.CarSpecificationVerification.Amount.Value.ToString() : "";
					_mileage_description = _expenseRecord.CarSpecificationVerification.Comment;

                    _carType = _expenseRecord.CarSpecificationVerification.CarType;

					if(_expenseRecord.CarSpecificationVerification.TravelDate.HasValue)
						_travel_date = _expenseRecord.CarSpecificationVerification.TravelDate.Value;

					// _expenseReportIdDefault remembers the report the record was stored in;
					// SaveMileage compares it with the chosen report.
					if(!String.IsNullOrEmpty(_expenseRecord.ExpenseReportId)) {
						_expenseReportIdDefault = _expenseRecord.ExpenseReportId;
						_report = _reportIn = CoreFacade.Instance.GetExpenseReport(_expenseRecord.ExpenseReportId);
					}
					else
					if(_reportIn == null) {
						_reportIn = Application.TheApplication.ExpenseReport;
					}
				}
			}

			if(category != null)
				_showOverrideAccountingMenu = !category.ShowAccounting && _accountNumbers != null && _accountNumbers.Length > 0;

			// Always read from the intent, also after a restore, since it is not written to the
			// saved bundle.
			_disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);

            UseNewMileage = service != null && service.UseNewMileageView;

            // In the new mileage layout, the core is told the starting car type before the custom
            // field controls are built.
            if (UseNewMileage) {
                CoreFacade.Instance.CarTypeUpdated(_carType);
            }

            if (_parentIsFuelBenefits) {
                SupportActionBar.Title = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_BUSINESS_TRIP");
            } else {
                SupportActionBar.Title = StringResourceAccessor.GetString("MILEAGE_ALLOWANCE");
            }

			// Builds the form only now that every field above is set.
			CreateView();
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
        }

		void HandleUnauthorizedAccess(object sender, EventArgs e) {
			Finish();
        }

		/// <summary>
		/// Undoes OnCreate: it pops the script engine under the same transaction condition, drops
		/// the callback and unsubscribes. The shared trips are cleared so they are not reused.
		/// </summary>
		protected override void OnDestroy() {
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction) {
                CoreFacade.Instance.PopJintEngine();
            }
            CoreFacade.Instance.SetJintCallback(null);

            Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;
		    Application.TheApplication.FleetManagementTrips = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Only ids and flags are stored; a restart reloads the record by id and rebuilds the form
        /// values from it.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);
            outState.PutString("param_organization_id", _organization_id);
            outState.PutString("param_account_id", _accountId);
            outState.PutString("param_category_id", _categoryId);
            outState.PutString("param_tax_account_number_selected", _taxAccountingNumberId);
			outState.PutBoolean("param_stay_readonly", _stayReadonly);
            outState.PutString("param_expense_record_id", _expenseRecordId);
            outState.PutBoolean("from_fuel_benefits", _parentIsFuelBenefits);
            outState.PutString("fuel_benefits_id", _fuelBenefitsId);
        }

		/// <summary>
		/// Unsaved edits need confirmation, and CANCEL keeps the activity open. Otherwise the
		/// result is Ok with the record id and the report Identifier once something was persisted,
		/// and Canceled if not.
		/// </summary>
		public override void OnBackPressed() {
			if( _isDirty ) {

				DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
				dlg.AskForConfirmation(
					StringResourceAccessor.GetString("WARNING"), 
					StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"), 
					StringResourceAccessor.GetString("YES"), 
					StringResourceAccessor.GetString("NO"), 
					delegate(DialogHelper.AskResult result) {
						if(result.Result == DialogHelper.DialogResult.CANCEL)
							return;

						SetResult(Result.Canceled);					
						base.OnBackPressed();
					}
				);
			}
			else {
				
				if(_hasChanged) {
					Intent intent = new Intent();
					intent.PutExtra("param_expenserecord_changed", true);
					intent.PutExtra("param_expense_record_id", _expenseRecord.Id);
					if(_report != null) {
						intent.PutExtra("param_exense_report_id", _report.Identifier);
					}
					SetResult(Result.Ok, intent);
				}
				else {
					SetResult(Result.Canceled);
				}
				base.OnBackPressed();
			}
		}

        /// <summary>
        /// Home behaves as back, so the discard prompt and the result logic in OnBackPressed apply
        /// to it as well.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item) {
            if (item.ItemId == Android.Resource.Id.Home) {
                OnBackPressed();
                return true;
            }

			// The accounting item rebuilds the whole form; handler flags and custom views are
			// reset first so the new views get fresh handlers.
			if(item.ItemId == Resource.Id.menu_accounting && !_readonly) {
				_editDateHandlerSet = _editDescriptionHandlerSet = _editCarTypeHandlerSet = _editDestinationHandlerSet = false;
				_editDistanceHandlerSet = _editMileageHandleSet = _editExpenseReportHandleSet = false;
				_customViews.Clear();
				CreateView();
				InvalidateOptionsMenu();
				return true;
			}

			// In edit mode this item is Save. The distance must be present and non-zero, and when
			// MileageFromMandatory is set the destination is required too; a failing check shows
			// an alert and keeps the form editable.
			if(item.ItemId == Resource.Id.menu_edit ) {
				if(!_readonly) {
                    
                    if (pk.MileageFromMandatory) {
                        if (String.IsNullOrEmpty(_mileage_distance_km) || String.IsNullOrEmpty(_mileage_destination) || Helpers.StringToDouble(_mileage_distance_km) == 0) {
                            new Helpers.Alert(String.Format(StringResourceAccessor.GetString("MILEAGE_REQUIRED_FIELDS"), StringResourceAccessor.GetString("FROM_TO"), _distanceHint), StringResourceAccessor.GetString("WARNING"), this);
                            return true;
                        }
                    } else {
                        if (String.IsNullOrEmpty(_mileage_distance_km) || Helpers.StringToDouble(_mileage_distance_km) == 0) {
                            new Helpers.Alert(String.Format(StringResourceAccessor.GetString("VALIDATION_REQUIRED_FIELD_EX"), _distanceHint), StringResourceAccessor.GetString("WARNING"), this);
                            return true;
                        }
					}
					// Switches to read-only and, if anything changed, starts the save. SaveMileage
					// is async void and not awaited, and it leaves through OnBackPressed once
					// done.
					_readonly = !_readonly;
					if( _isDirty ) {
						SaveMileage();
					}
				}
				else {
					// From read-only the item only enables editing; the menu is rebuilt so the
					// item turns into Save.
					_readonly = !_readonly;
					InvalidateOptionsMenu();
				}
				
				EnableDisableViews();
				
				return true;
			}
			else
			if(item.ItemId == Resource.Id.menu_delete ) {

				// Delete persists a DELETED status only for records that already have an Id.
				// Clearing dirty first lets OnBackPressed leave without a prompt and return Ok
				// when a deletion was saved.
				DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
				dlg.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"), async result => {
					if (result.Result == DialogHelper.DialogResult.OK) {
                        if (!String.IsNullOrEmpty(_expenseRecord.Id)) {
                            _expenseRecord.Status = StatusType.DELETED;
                            _expenseRecord.IsChanged = true;
                            await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _expenseRecord);
                            _hasChanged = true;
                        }
                        SetDirty( false);
						OnBackPressed();
					}
				});
			}

            return base.OnOptionsItemSelected(item);
        }

		/// <summary>
		/// The order matters: the last-update check and custom field validation can both abort
		/// before anything is written. Ids for a new record are assigned next, then form values are
		/// copied, the record is persisted by report case, and the activity closes.
		/// </summary>
		public async void SaveMileage() {

            if (!await Helpers.CheckExpenseLastUpdate(SupportFragmentManager, this, _expenseRecord.Id)) {
                return;
            }

            _progressDlg.Show();

            if (!await CheckCustomFields()) {
                _progressDlg.Dismiss();
                return;
            }
            _progressDlg.Dismiss();

            if (_newRecord) {
                // Format "N" gives 32 hex digits with no hyphens.
                _expenseRecord.Id = Guid.NewGuid().ToString("N");
				_expenseRecord.DateCreated = Utilities.ToUTC(DateTime.Now);
                _expenseRecord.VerificationType = VerificationType.CAR_SPECIFICATION;
                _expenseRecord.OrganizationId = _organization_id;
			}

			// Sets the report link from the current choice; some persistence branches below write
			// it again.
			if(_report != null) {
				_expenseRecord.ExpenseReportId = _report.Id;
			}
			else {
				_expenseRecord.ExpenseReportId = null;
			}

            if (_newRecord) {
                _expenseRecord.CategoryId = _categoryId;
            }

			if(_fuelBenefitsId != null) {
				_expenseRecord.FuelBenefitSpecificationId = _fuelBenefitsId;
			}

			_expenseRecord.OverrideAutomaticAccounting = _manual_accounting;

			// An empty or unparsable sum goes through Helpers.StringToDouble like the other
			// numeric strings.
			_expenseRecord.CarSpecificationVerification.Amount = Helpers.StringToDouble(_mileage_sum);
			_expenseRecord.CarSpecificationVerification.Comment = _mileage_description;
			
			_expenseRecord.Verification.Date = DateTime.Now;
			if(_expenseRecord.Verification is CarSpecificationVerification) {
                var verification = (CarSpecificationVerification)_expenseRecord.Verification;

                verification.CarType = _carType;
                // Distance is stored rounded to whole units with Math.Round's default midpoint
                // rule: "12.6" becomes 13, "12.5" becomes 12.
                verification.Distance = Math.Round(Helpers.StringToDouble(_mileage_distance_km),0);
                verification.DistanceUnit = _distanceUnitType;
                verification.Currency = _currency;
                verification.TravelDate = _travel_date;
				verification.Destination = _mileage_destination;
				verification.AmountPerDistanceUnit = Helpers.StringToDouble(_mileage);
                verification.FleetManagementTripIds = _fleetManagementTripsIDs;
            }
			// A report created in the dialog is added before the record refers to it. A record
			// moved from its stored report is updated through the core, one with no stored report
			// is added or updated, and one staying in its report is updated.
			if(_report != null) {
				if(_newReportWasCreated) {
					_expenseRecord.ExpenseReportId = _report.Id;
					_expenseRecord.IsChanged = true;
					CoreFacade.Instance.AddExpenseReport(_report, true);
				}

				if(_expenseReportIdDefault != null && _report.Id != _expenseReportIdDefault) {
					_expenseRecord.ExpenseReportId = _report.Id;
                    CoreFacade.Instance.UpdateExpenseRecord(_expenseRecord, true, true);
                } else if (_expenseReportIdDefault == null) {
					_expenseRecord.ExpenseReportId = _report.Id;
                    if (_newRecord)
                        CoreFacade.Instance.AddExpenseRecord(_expenseRecord, true, true);
                    else
                        await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _expenseRecord);
                } else {
                    await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _expenseRecord);
                }
			}
			else
			if(_expenseReportIdDefault != null && _reportIn != null) {
				_expenseRecord.ExpenseReportId = null;
				await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _expenseRecord);
            } else if (_newRecord) {
                CoreFacade.Instance.AddExpenseRecord(_expenseRecord, true, true);
            } else {
                await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _expenseRecord);
            }

			// Clearing _isDirty before OnBackPressed skips the discard prompt, and _hasChanged
			// makes it return Ok.
			_isDirty = false;
			_hasChanged = true;
            OnBackPressed();
		}

		/// <summary>
		/// Rebuilt on every InvalidateOptionsMenu, so item states follow _readonly, _isDirty and
		/// _manual_accounting.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu) {
			_menu = menu;
			MenuInflater inflater = new MenuInflater(this);
			inflater.Inflate(Resource.Menu.menu_action_edit, menu);

			IMenuItem item;

			// The edit item is hidden when _stayReadonly is set. It shows Edit while read-only,
			// and Save only while there are unsaved edits.
			item = menu.FindItem(Resource.Id.menu_edit);
			if(_stayReadonly) {
				item.SetVisible(false);
			}
			else
			if(_readonly) {
				item.SetIcon(Resource.Drawable.ic_action_edit);
				item.SetTitle(StringResourceAccessor.GetString("EDIT"));
			}
			else {
				item.SetIcon(Resource.Drawable.ic_action_save);
				item.SetTitle(StringResourceAccessor.GetString("SAVE"));
				item.SetVisible(_isDirty);
			}
			item = _menu.FindItem(Resource.Id.menu_delete);
			if(_stayReadonly) {
				item.SetVisible(false);
			}
			else {
				item.SetTitle(StringResourceAccessor.GetString("DELETE"));
			}
			// The accounting item may be missing from the inflated menu, hence the null check; its
			// title names the mode the user would switch to.
			item = _menu.FindItem(Resource.Id.menu_accounting);
			if(item != null) {
				if(_stayReadonly) {
					item.SetVisible(false);
				}
				else {
					item.SetVisible(!_readonly);
					if(_manual_accounting) {
						item.SetTitle(StringResourceAccessor.GetString("AUTOMATIC_ACCOUNTING"));
					}
					else {
						item.SetTitle(StringResourceAccessor.GetString("MANUAL_ACCOUNTING"));
					}
				}
			}

			return base.OnCreateOptionsMenu(menu);
		}

		void EnableDisableViews() {

		}

        /// <summary>
        /// Rebuilds every row from the fields; the layout branch depends on UseNewMileage, and
        /// handlers are attached only where their guard flag is still false.
        /// </summary>
        protected void CreateView() {
            _root.RemoveAllViews();

            View view = null;

            // Route mode applies when the record already has waypoints or has no Id yet; otherwise
            // the destination is typed as free text.
            bool useRouteLocations;
            if (!String.IsNullOrEmpty(_expenseRecord.CarSpecificationVerification.WayPoints))
                useRouteLocations = true;
            else {
                if (String.IsNullOrEmpty(_expenseRecord.Id))
                    useRouteLocations = true;
                else
                    useRouteLocations = false;
            }

            // The route image view always comes first; the divider under it appears only in route
            // mode.
            _root.AddView(_webViewRoute);
            if (useRouteLocations) {
                var divider = LayoutInflater.Inflate(Resource.Layout.divider, null);
                divider.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(1, this));
                _root.AddView(divider);
            }
            OriginalExpenseRecord = _expenseRecord;
			view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
            _root.AddView(view);
			_tilDestination = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
            _tilDestination.SetPadding(0, (int)ScreenMetrics.DpToPixels(10, this), 0, 0);
            _tilDestination.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
            _tilDestination.EditText.SetSingleLine(true);
			_tilDestination.EditText.Text = _mileage_destination;
			_tilDestination.Hint = StringResourceAccessor.GetString("FROM_TO");
            if (pk.MileageFromMandatory)
                _tilDestination.Hint += " *";

            Helpers.SetupBranding(_tilDestination, pk, this);

            // In route mode the destination cannot be typed. A click opens MileageRouteLocations
            // with the current waypoints and round-trip flag, and the answer arrives in
            // OnActivityResult.
            if (useRouteLocations) {
                _tilDestination.EditText.InputType = InputTypes.Null;
                _tilDestination.EditText.Focusable = false;
                _tilDestination.EditText.Click += delegate {
                    Intent intent = new Intent(this, typeof(MileageRouteLocations));
                    intent.PutStringArrayListExtra("param_mileage_location_waypoints", _expenseRecord.CarSpecificationVerification.GetWayPoints());
                    intent.PutExtra("param_mileage_location_roundtrip", _expenseRecord.CarSpecificationVerification.RoundTrip);
                    intent.PutExtra("param_organization_id", _organization_id);
                    StartActivityForResult(intent, 1);
                };
            } else {
                // In text mode every change is copied to _mileage_destination and marks the form
                // dirty.
                if (!_editDestinationHandlerSet) {
                    _editDestinationHandlerSet = true;
                    _tilDestination.EditText.AfterTextChanged += delegate (object senderTextChange, Android.Text.AfterTextChangedEventArgs e) {
                        _mileage_destination = e.Editable.ToString();
                        SetDirty(true);
                    };
                }
            }

            // The report field is skipped for fuel benefits records and when no ongoing report
            // list was loaded.
            if (_ongoingExpenseReports != null && !_parentIsFuelBenefits) {
                view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
                _root.AddView(view);
                _tilExpenseReport = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                _tilExpenseReport.Hint = StringResourceAccessor.GetString("EXPENSE_REPORT");
                _tilExpenseReport.EditText.InputType = InputTypes.Null;
				_tilExpenseReport.EditText.Focusable = false;
                _tilExpenseReport.EditText.Enabled = !_disableExpenseReportChange;
				_tilExpenseReport.EditText.Text = _report != null ? _report.Name : "";
                if (!_editExpenseReportHandleSet && !_disableExpenseReportChange) {
                    _editExpenseReportHandleSet = true;
                    _tilExpenseReport.EditText.Click += delegate (object senderProjectChanged, EventArgs e) {

                        Helpers.HideSoftKeyboard(this);

                        // Choice layout: 0 is no report, 1 creates a new one, and i + 2 is ongoing
                        // report i. With the current report at list index 1, option 3 is
                        // preselected.
                        var names = new string[_ongoingExpenseReports.Count + 2];

                        int currentReportIndex = -1;
                        names[0] = StringResourceAccessor.GetString("NO_ACTIVITY");
                        names[1] = StringResourceAccessor.GetString("NEW_EXPENSE_REPORT");
                        for (int i = 0; i < _ongoingExpenseReports.Count; i++) {
                            ExpenseReport report = _ongoingExpenseReports[i];
                            if (_report != null && _report.Identifier == report.Identifier)
                                currentReportIndex = i;
                            names[i + 2] = report.Name;
                        }

                        DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                        dlg.AskForOption(StringResourceAccessor.GetString("SELECT_ACTIVITY"), names, currentReportIndex != -1 ? currentReportIndex + 2 : 0, delegate (DialogHelper.SingleChoiceResult result) {
                            if (result.Result == DialogHelper.DialogResult.OK) {
                                // No report clears the current one only if one was set, so picking
                                // it again leaves the form clean.
                                if (result.Selected == 0) {
                                    if (_report != null) {
                                        SetDirty(true);
                                        _report = null;
                                        _newReportWasCreated = false;
                                    }
                                } else
                                    if (result.Selected == 1) {

                                    // The suggested name is the prefix followed by the person's
                                    // first and last names, each left empty when missing.
                                    string expenseReportName = String.Format("{0} {1} {2}", StringResourceAccessor.GetString("EXPENSE_REPORT_PREFIX"),
                                        CoreFacade.Instance.Person != null && !String.IsNullOrEmpty(CoreFacade.Instance.Person.FirstName) ? CoreFacade.Instance.Person.FirstName : String.Empty,
                                        CoreFacade.Instance.Person != null && !String.IsNullOrEmpty(CoreFacade.Instance.Person.LastName) ? CoreFacade.Instance.Person.LastName : String.Empty);

                                    DialogHelper dlgEditReport = new DialogHelper(SupportFragmentManager, this);
                                    dlgEditReport.EditValue(StringResourceAccessor.GetString("NEW_EXPENSE_REPORT"), expenseReportName, false, false, false, StringResourceAccessor.GetString("NAME"), delegate (DialogHelper.EditResult resultName) {
                                        if (resultName.Result == DialogHelper.DialogResult.OK) {
                                            // The new report only exists in memory here;
                                            // _newReportWasCreated makes SaveMileage add it when
                                            // the record is saved.
                                            _report = CoreFacade.Instance.CreateExpenseReport(resultName.Value1, _organization_id);
                                            _newReportWasCreated = true;
                                            _tilExpenseReport.EditText.Text = resultName.Value1;
                                            SetDirty(true);
                                        }
                                    });

                                } else if ((currentReportIndex == -1) || (result.Selected != (currentReportIndex + 2))) {
                                    // Choosing an ongoing report other than the current one
                                    // switches to it and marks the form dirty.
                                    _report = _ongoingExpenseReports[result.Selected - 2];
                                    SetDirty(true);
                                    _newReportWasCreated = false;
                                }
                            }
                            _tilExpenseReport.EditText.Text = _report != null ? _report.Name : "";
                        });
                    };
                }

            }

			// The date field is picker-only; it shows the UTC travel date converted to local time.
			view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
			_tilDate = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
            _root.AddView(view);
			_tilDate.Hint = StringResourceAccessor.GetString("DATE");
            _tilDate.EditText.InputType = InputTypes.Null;
			_tilDate.EditText.Focusable = false;
			_tilDate.EditText.Text = Utilities.ToLocalTime(_travel_date).ToString(Utilities.GetFormatDate());

			if(!_editDateHandlerSet) {
				_editDateHandlerSet = true;
                _tilDate.EditText.Click += delegate (object senderDateChanged, EventArgs e) {
                    Helpers.HideSoftKeyboard(this);
                    DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                    dlg.EditDate(StringResourceAccessor.GetString("DATE"), _travel_date, delegate (DialogHelper.EditDateResult result) {
                        if (result.Result == DialogHelper.DialogResult.OK) {
                            SetDirty(true);
                            // Takes the picked day and keeps the hour, minute and second of the
                            // previous travel date.
                            var newDate = new DateTime(result.Date.Date.Year, result.Date.Date.Month, result.Date.Date.Day, _travel_date.Hour, _travel_date.Minute, _travel_date.Second);
                            _travel_date = newDate;
                            _tilDate.EditText.Text = Utilities.ToLocalTime(_travel_date).ToString(Utilities.GetFormatDate());
                        }
                    });
                };
			}

            // The new mileage layout builds only the car type row here; distance and other values
            // go through script-driven custom fields.
            if (UseNewMileage) {
                if (!_parentIsFuelBenefits) {
                    view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
                    _root.AddView(view);
                    _tilCarType = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                    _tilCarType.Hint = StringResourceAccessor.GetString("CARTYPE_LABEL");
                    _tilCarType.EditText.InputType = InputTypes.Null;
                    _tilCarType.EditText.Focusable = false;
                    _tilCarType.EditText.Text = (int)_carType != -1 ? StringResourceAccessor.GetString(_carType.ToString()) : "";

                    if (!_editCarTypeHandlerSet) {
                        _editCarTypeHandlerSet = true;
                        _tilCarType.EditText.Click += delegate (object senderDateChanged, EventArgs e) {
                            Helpers.HideSoftKeyboard(this);

                            // The picker preselects the current type, or the first entry when the
                            // current type is unset or not active.
                            if (_carTypesActive != null && _carTypesActive.Count > 0) {
                                string[] names = new string[_carTypesActive.Count];
                                int curIndex = 0;
                                if ((int)_carType != -1 && _expenseRecord.CarSpecificationVerification != null) {
                                    var index = _carTypesActive.FindIndex(x => x == _carType);
                                    if (index >= 0) {
                                        curIndex = index;
                                    }
                                }
                                for (int i = 0; i < _carTypesActive.Count; i++) {
                                    names[i] = StringResourceAccessor.GetString(_carTypesActive[i].ToString());
                                }
                                DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                                dlg.AskForOption(StringResourceAccessor.GetString("CARTYPE_LABEL"), names, curIndex, delegate (DialogHelper.SingleChoiceResult result) {
                                    if (result.Result == DialogHelper.DialogResult.OK) {
                                        // A changed type is remembered in preferences and takes
                                        // its rate from the parallel list; the total is
                                        // recomputed, so distance "40" at rate "1.8" gives "72".
                                        if (_carTypesActive[result.Selected] != _carType) {
                                            _carType = _carTypesActive[result.Selected];
                                            ApplicationPreferencesFactory.Preferences(this).PutString(PREV_CARTYPE_SEL_ENUM_KEY, _carType.ToString()).Apply();
                                            _mileage = _carTypeRemunerations[result.Selected];
                                            var dist = String.IsNullOrEmpty(_mileage_distance_km) ? 0 : Helpers.StringToDouble(_mileage_distance_km);
                                            var remuneration = String.IsNullOrEmpty(_mileage) ? 0 : Helpers.StringToDouble(_mileage);
                                            _mileage_sum = (dist * remuneration).ToString();
                                            _tilCarType.EditText.Text = (int)_carType != -1 ? StringResourceAccessor.GetString(_carType.ToString()) : "";
                                            // The core is told of the new type so dependent custom
                                            // fields can react.
                                            CoreFacade.Instance.CarTypeUpdated(_carType);
                                            SetDirty(true);
                                        }
                                    }
                                });
                            }
                        };
                    }
                }

                // Each custom field control writes through the core and marks the form dirty; both
                // setter delegates return 1.
                var customFieldDefs = CoreFacade.Instance.GetCustomFieldDefinitions();
                foreach (var def in customFieldDefs) {
                    CustomFieldHelper.CreateControl(def, this, _customViews, _root, pk, this, delegate (CustomFieldDefinition defValue, string value) {
                        CoreFacade.Instance.SetValue(defValue, value);
                        SetDirty( true);
                        return 1;
                    }, delegate (CustomFieldDefinition defListValue, CustomFieldValueTag cfvt) {
                        CoreFacade.Instance.SetListValue(defListValue, cfvt);
                        SetDirty( true);
                        return 1;
                    }, OriginalExpenseRecord);
                }
            }

            // Free-text description, copied to _mileage_description on every change.
            view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
			_tilDescription = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
			_root.AddView(view);
            _tilDescription.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
            _tilDescription.EditText.SetSingleLine(true);
			_tilDescription.EditText.Text = _mileage_description;
			_tilDescription.Hint = StringResourceAccessor.GetString("DESCRIPTION");
			
			Helpers.SetupBranding(_tilDescription, pk, this);

			if(!_editDescriptionHandlerSet) {
				_editDescriptionHandlerSet = true;
				_tilDescription.EditText.AfterTextChanged += delegate(object senderTextChange, Android.Text.AfterTextChangedEventArgs e) {
                    _mileage_description = e.Editable.ToString();
					SetDirty( true);
				};
			}


            // The older layout has fixed rows for distance, car type, rate and total.
            if (!UseNewMileage) {
                view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
				_root.AddView(view);
				_tilDistance = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                _tilDistance.EditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;
				_tilDistance.EditText.SetSingleLine(true);
				_tilDistance.EditText.Text = _mileage_distance_km;
				// The hint also goes into _distanceHint, which the save validation quotes when the
				// distance is missing.
				_tilDistance.Hint = _distanceHint = String.Format("{0} {1} {2}", StringResourceAccessor.GetString("NUMBER_OF"), _distanceUnitType == CarSpecificationVerification.DistanceUnitType.MILES ? StringResourceAccessor.GetString("MILES") : StringResourceAccessor.GetString("KM"), "*");

				Helpers.SetupBranding(_tilDistance, pk, this);

				if(!_editDistanceHandlerSet) {
					_editDistanceHandlerSet = true;
					// Each keystroke recomputes the total, with empty text counting as 0: "25" at
					// rate "2.5" gives "62.5". The total row exists only outside fuel benefits,
					// hence the guard.
					_tilDistance.EditText.AfterTextChanged += delegate(object senderTextChange, Android.Text.AfterTextChangedEventArgs e) {
                        _mileage_distance_km = e.Editable.ToString();
						var dist = String.IsNullOrEmpty(_mileage_distance_km) ? 0 : Helpers.StringToDouble(_mileage_distance_km);
						var remuneration = String.IsNullOrEmpty(_mileage) ? 0 : Helpers.StringToDouble(_mileage);
						_mileage_sum = (dist * remuneration).ToString();
						if(!_parentIsFuelBenefits) {
							_tilMileageSum.EditText.Text = _mileage_sum;
						}
                        SetDirty(true);
					};
				}

				// Car type, rate and total rows are left out for fuel benefits records.
				if(!_parentIsFuelBenefits) {
                    view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
                    _root.AddView(view);
                    _tilCarType = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                    _tilCarType.Hint = StringResourceAccessor.GetString("CARTYPE_LABEL");
                    _tilCarType.EditText.InputType = InputTypes.Null;
                    _tilCarType.EditText.Focusable = false;
                    _tilCarType.EditText.Text = (int)_carType != -1 ? StringResourceAccessor.GetString(_carType.ToString()) : "";

                    if (!_editCarTypeHandlerSet) {
                        _editCarTypeHandlerSet = true;
                        _tilCarType.EditText.Click += delegate (object senderDateChanged, EventArgs e) {
                            Helpers.HideSoftKeyboard(this);

                            if (_carTypesActive != null && _carTypesActive.Count > 0) {
                                string[] names = new string[_carTypesActive.Count];
                                int curIndex = 0;
                                if ((int)_carType != -1 && _expenseRecord.CarSpecificationVerification != null) {
                                    var index = _carTypesActive.FindIndex(x => x == _carType);
                                    if (index >= 0) {
                                        curIndex = index;
                                    }
                                }
                                for (int i = 0; i < _carTypesActive.Count; i++) {
                                    names[i] = StringResourceAccessor.GetString(_carTypesActive[i].ToString());
                                }
                                DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                                dlg.AskForOption(StringResourceAccessor.GetString("CARTYPE_LABEL"), names, curIndex, delegate (DialogHelper.SingleChoiceResult result) {
                                    if (result.Result == DialogHelper.DialogResult.OK) {
                                        if (_carTypesActive[result.Selected] != _carType) {
                                            _carType = _carTypesActive[result.Selected];
                                            ApplicationPreferencesFactory.Preferences(this).PutString(PREV_CARTYPE_SEL_ENUM_KEY, _carType.ToString()).Apply();
                                            _mileage = _carTypeRemunerations[result.Selected];
                                            var dist = String.IsNullOrEmpty(_mileage_distance_km) ? 0 : Helpers.StringToDouble(_mileage_distance_km);
                                            var remuneration = String.IsNullOrEmpty(_mileage) ? 0 : Helpers.StringToDouble(_mileage);
                                            _mileage_sum = (dist * remuneration).ToString();
                                            // Besides the total, the rate field is refreshed;
                                            // setting its text in code also raises its
                                            // AfterTextChanged handler.
                                            _tilMileageSum.EditText.Text = _mileage_sum;
                                            _tilMileage.EditText.Text = _mileage;
                                            _tilCarType.EditText.Text = (int)_carType != -1 ? StringResourceAccessor.GetString(_carType.ToString()) : "";
                                            SetDirty(true);
                                        }
                                    }
                                });
                            }
                        };
                    }

                    // The rate field takes whole numbers only, since the input type has no decimal
                    // flag, and is disabled when the service forbids editing it.
                    view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
					_root.AddView(view);
					_tilMileage = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                    _tilMileage.EditText.InputType = InputTypes.ClassNumber;
					_tilMileage.EditText.SetSingleLine(true);
					_tilMileage.EditText.Text = _mileage;
					_tilMileage.EditText.Enabled = _amountPerDistanceEditable;
					_tilMileage.Hint = String.Format("{0} {1}/{2}", StringResourceAccessor.GetString("MILEAGE_ALLOWANCE"), _currency, _distanceUnitType.ToString());

					if(!_editMileageHandleSet) {
						_editMileageHandleSet = true;
						_tilMileage.EditText.AfterTextChanged += delegate(object senderTextChange, Android.Text.AfterTextChangedEventArgs e) {
							// With a non-editable rate, changes do not touch _mileage or the total
							// but still mark the form dirty.
							if(_amountPerDistanceEditable) {
                                _mileage = e.Editable.ToString();
                                var dist = String.IsNullOrEmpty(_mileage_distance_km) ? 0 : Helpers.StringToDouble(_mileage_distance_km);
                                var remuneration = String.IsNullOrEmpty(_mileage) ? 0 : Helpers.StringToDouble(_mileage);
                                _mileage_sum = (dist * remuneration).ToString();
                                _tilMileageSum.EditText.Text = _mileage_sum;
							}
							SetDirty( true);
						};
					}

					// The total is display only: disabled, no input type, and filled by the
					// distance, rate and car type handlers.
					view = LayoutInflater.Inflate(Resource.Layout.textinputlayout_editview, null);
					_root.AddView(view);
					_tilMileageSum = view.FindViewById<TextInputLayout>(Resource.Id.textInputLayoutEditView);
                    _tilMileageSum.EditText.InputType = InputTypes.Null;
					_tilMileageSum.EditText.SetSingleLine(true);
					_tilMileageSum.EditText.Text = _mileage_sum;
					_tilMileageSum.EditText.Enabled = false;
					_tilMileageSum.Hint = StringResourceAccessor.GetString("TOTAL");
				}

				// These custom field controls get _expenseRecord, the same reference the new
				// layout passes as OriginalExpenseRecord.
				var customFieldDefs = CoreFacade.Instance.GetCustomFieldDefinitions();
				foreach(var def in customFieldDefs) {
					CustomFieldHelper.CreateControl(def, this, _customViews, _root, pk, this, delegate(CustomFieldDefinition defValue, string value) {
						CoreFacade.Instance.SetValue(defValue, value);
                        SetDirty( true);
						return 1;
					}, delegate(CustomFieldDefinition defListValue, CustomFieldValueTag cfvt) {
						CoreFacade.Instance.SetListValue(defListValue, cfvt);
                        SetDirty( true);
						return 1;
					}, _expenseRecord);
				}
			}
        }

        /// <summary>
        /// The menu is rebuilt only when the flag actually flips, since Save visibility depends on
        /// it.
        /// </summary>
        protected void SetDirty(bool dirty) {
			bool refreshOptionMenu = _isDirty != dirty;
			_isDirty = dirty;
			if(refreshOptionMenu)
				InvalidateOptionsMenu();
        }

		/// <summary>
		/// The core validates the verification's custom fields. No findings means true; savable
		/// findings ask the user; fatal ones show an alert and return false. The
		/// TaskCompletionSource turns the dialog callback into an awaitable result.
		/// </summary>
		private async Task<bool> CheckCustomFields() {
            var tcs = new TaskCompletionSource<bool>();

            var result = await CoreFacade.Instance.Validate(_expenseRecord.Verification.Identifier);
            if (result.Count > 0) {
                if (ValidateResponse.CanSave(result)) {
                    var dlg = new DialogHelper(SupportFragmentManager, this);
                    dlg.AskForConfirmation(
                            StringResourceAccessor.GetString("VALIDATION_FAILED"), ValidateResponse.FormatText(result) + "\r\n" +
                        StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"),
                        delegate (DialogHelper.AskResult r) {

                            if (r.Result == DialogHelper.DialogResult.OK) {
                                tcs.SetResult(true);
                            } else {
                                tcs.TrySetResult(false);
                            }
                        }
                    );

                } else {

                    var alert = new Helpers.Alert(ValidateResponse.FormatFatalText(result),
                                                    StringResourceAccessor.GetString("ERROR"), this);

                    tcs.SetResult(false);
                }
            } else {
                tcs.SetResult(true);
            }

            return await tcs.Task;
        }
        /// <summary>
        /// Whenever the activity comes back to the front, a record with route coordinates reloads a
        /// 480 by 480 route image at scale 2; the load is posted with a 100 ms delay.
        /// </summary>
        protected override void OnResume() {
            var carSpecificationVerification = _expenseRecord.CarSpecificationVerification;
            if(carSpecificationVerification != null && carSpecificationVerification.CoordinatePoints != null && carSpecificationVerification.CoordinatePoints.Length > 0) {
                var url = CoreFacade.Instance.GetRouteImageUrl(
                    new MapRoute() { StartLocation = new Coordinate() { Lat = carSpecificationVerification.LatStart, Lng = carSpecificationVerification.LngStart },
                        EndLocation = new Coordinate() { Lat = carSpecificationVerification.LatEnd, Lng = carSpecificationVerification.LngEnd },
                        Distance = carSpecificationVerification.Distance.ToString(), Points = carSpecificationVerification.CoordinatePoints }, 480, 480, 2);
                _webViewRoute.PostDelayed(
                    () => WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _webViewRoute, url),
                100);
            }

            base.OnResume();
        }

        #region IJintScriptCallback Members

        /// <summary>
        /// Script property changes are always allowed; changes and status changes are applied to
        /// the custom field controls in _customViews.
        /// </summary>
        public bool BeforePropertyChanged(object[] definitions) {
            return true;
        }
        public void PropertyChanged(object[] objDefinitions) {
            CustomFieldHelper.PropertyChanged(objDefinitions, this, _customViews);
        }
        public void PropertyStatusChanged(object[] objDefinitions) {
            CustomFieldHelper.PropertyStatusChanged(objDefinitions, this, _customViews);
        }
        public void ExternalReceiptLoaded(object receipt) {
        }
        public void Confirm(string definitionId, string dialogText) {
        }

        /// <summary>
        /// The record is filled from the custom field container, unless the caller says otherwise,
        /// and then serialized whole.
        /// </summary>
        public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true) {
            if(populateContainerObject)
                CoreFacade.Instance.PopulateContainer(_expenseRecord);
            return core.SAL.Helpers.SerializeAll(_expenseRecord);
        }

        #endregion

        /// <summary>
        /// The clear action on a list field sets its value to an empty tag with null Id and Value
        /// and SortOrder -1, then marks the form dirty.
        /// </summary>
        public bool OnTouch(View v, Android.Views.MotionEvent e) {
            var tag = v.Tag as CustomFieldDefinitionTag;

            return CustomFieldHelper.OnTouch(v, e, delegate (CustomFieldDefinition arg1, CustomFieldValueTag arg2) {
                CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, new CustomFieldValueTag() { Id = null, Value = null, SortOrder = -1 });
                SetDirty(true);

                return 1;
            });
        }

        /// <summary>
        /// A picked list entry is written to the definition found in the clicked view's tag, and
        /// the form is marked dirty.
        /// </summary>
        public void OnItemClick(AdapterView parent, View view, int position, long id) {
            var tag = view.Tag as CustomFieldDefinitionTag;
            CustomFieldHelper.OnItemClick(parent, view, position, id, delegate (CustomFieldDefinition def, CustomFieldValueTag tag2) {
                CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, tag2);
                SetDirty(true);

                return 1;
            });
        }

        /// <summary>
        /// Only Ok results are handled. The route lookup starts here and WaitForRouteTask finishes
        /// it without blocking this callback.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data) {
            if(resultCode == Result.Ok) {
				var startLocation = data.GetStringExtra("param_mileage_location_start");
                var endLocation = data.GetStringExtra("param_mileage_location_end");
                bool roundTrip = data.GetBooleanExtra("param_mileage_location_roundtrip", false);
                var wayPoints = data.GetStringArrayListExtra("param_mileage_location_waypoints");
                var route = CoreFacade.Instance.GetRoutePoints(startLocation, endLocation, wayPoints);
                WaitForRouteTask(route, startLocation, endLocation, wayPoints, roundTrip);
            }
			base.OnActivityResult(requestCode, resultCode, data);
		}

        /// <summary>
        /// async void. Destination text and waypoints are updated even when no route was found; a
        /// null route shows a snackbar whose wording depends on network availability.
        /// </summary>
        protected async void WaitForRouteTask(Task<MapRoute> route, string start, string end, IList<string> wayPoints, bool roundTrip) {
			await route;

			if(route.Result == null) {
			    new Helpers.SKSnackBar(_root, Helpers.HasNetworkConnection(this) ? StringResourceAccessor.GetString("MILEAGE_NO_ROUTE_FOUND_UNKNOWN_REASON") : StringResourceAccessor.GetString("MILEAGE_NO_ROUTE_FOUND_NO_NETWORK"), "Close", Helpers.SKSnackBar.Length.INDEFINITE);
			}

            var carSpecificationVerification = _expenseRecord.CarSpecificationVerification;
            
            // Builds the destination text: start "A", waypoint "B" and end "C" give "A -> B -> C";
            // with no waypoint list it is "A -> C".
            var sb = new System.Text.StringBuilder();
            sb.Append(start);
            if (wayPoints != null) {
                sb.Append(" -> ");
                foreach (var w in wayPoints) {
                    sb.Append(w);
                    sb.Append(" -> ");
                }
            } else {
                sb.Append(" -> ");
            }
            sb.Append(end);
            _mileage_destination = _tilDestination.EditText.Text = sb.ToString();
            carSpecificationVerification.SetWayPoints(start, wayPoints, end);
            carSpecificationVerification.RoundTrip = roundTrip;

            SetDirty(true);

			string url;
			
			if(route.Result != null) {

                // A kilometre distance is used as returned. For miles it is read as an integer,
                // converted and rounded, so "100" becomes "62".
                if (_distanceUnitType == CarSpecificationVerification.DistanceUnitType.KM) {
                    _mileage_distance_km = route.Result.Distance;
                } else {
                    _mileage_distance_km = Math.Round(Convert.ToInt32(route.Result.Distance) * 0.621371192237334, 0).ToString();
                }
                // A round trip doubles the distance, 62 becoming 124. The older layout writes it
                // into the distance field, whose handler then recomputes the total.
                if (!UseNewMileage) {
                    _mileage_distance_km = _tilDistance.EditText.Text = (Helpers.StringToDouble(_mileage_distance_km) * (roundTrip ? 2 : 1)).ToString();
                } else {
                    // The new layout has no distance field, so the value goes into the custom
                    // field keyed by its translation key.
                    _mileage_distance_km = (Helpers.StringToDouble(_mileage_distance_km) * (roundTrip ? 2 : 1)).ToString();
                    var customDef = CoreFacade.Instance.GetCustomFieldByTranslationKey("MILEAGE.verification.distance");
                    CoreFacade.Instance.SetValue(customDef, _mileage_distance_km);
                }

                // Start, end and points are stored on the verification so OnResume can redraw the
                // route image later.
                carSpecificationVerification.LatStart = route.Result.StartLocation.Lat;
                carSpecificationVerification.LngStart = route.Result.StartLocation.Lng;
                carSpecificationVerification.LatEnd = route.Result.EndLocation.Lat;
                carSpecificationVerification.LngEnd = route.Result.EndLocation.Lng;
                carSpecificationVerification.CoordinatePoints = route.Result.Points;

                url = CoreFacade.Instance.GetRouteImageUrl(route.Result, 480, 480, 2);
                _webViewRoute.Visibility = ViewStates.Visible;
                _webViewRoute.PostDelayed(
                    () => WebViewLoadUrlHelper.LoadUrlWithAuthentication(ref _webViewRoute, url),
                100);
			} else {
                // Without a route the image view is hidden entirely.
                _webViewRoute.Visibility = ViewStates.Gone;
			}
        }
    }
}

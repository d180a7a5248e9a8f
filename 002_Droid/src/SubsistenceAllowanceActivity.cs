/*
 * Edits a domestic subsistence allowance expense record. OnCreate either builds a new record with
 * an undated start and end travel specification or loads an existing one, then adds destination,
 * expense report, accommodation, two date pickers, custom field controls and a deductions button
 * to the main layout. A date change discards the meal deductions and regenerates them, and clears
 * accommodations; already stored items wait in pending-delete lists that Save merges back in.
 * Every edit goes through SetDirty, which drives the menu and the read-only state. Save validates
 * custom fields and dates, sets the home destination, stores the record and returns a result to
 * the caller, while CoreFacade sync events reload the record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Support.Design.Widget;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Content;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.resources;
using Exception = System.Exception;
using String = System.String;
using Utilities = com.torrolix.mobile.core.Utilities;

namespace com.torrolix.mobile.droid
{
	[Activity(
		Label = "",
		Theme = "@style/SparaKvittot.Theme7.Back",
		MainLauncher = false,
		Icon = "@drawable/icon",
		ScreenOrientation = ScreenOrientation.SensorPortrait)]
	public class SubsistenceAllowanceActivity : BaseAppcompatActivity, IJintScriptCallback, View.IOnTouchListener, AdapterView.IOnItemClickListener
	{
		/// <summary>
		/// Main vertical layout. Every control OnCreate builds is appended here, in the order it is
		/// added.
		/// </summary>
		protected LinearLayout _root;

		/// <summary>
		/// Destination typed by the user. It is copied into the verification Title only when Save
		/// runs.
		/// </summary>
		protected string _city;

		protected DateTime _date1;
		protected DateTime _date2;

		protected IMenu _menu;

		/// <summary>
		/// Verification owned by _record. It is reassigned whenever a sync event reloads the
		/// record.
		/// </summary>
		protected TravelExpenseVerification _travelExpense;
		protected ExpenseRecord _record;

		protected DateTimePickerFloatEdit _etDate1;
		protected DateTimePickerFloatEdit _etDate2;

		/// <summary>
		/// Record id passed in by the caller; empty means a new allowance. Save passes it to the
		/// last-update check.
		/// </summary>
		protected string _recordId;

		/// <summary>
		/// OnCreate replaces this default with the "param_readonly" extra, which itself defaults to
		/// false.
		/// </summary>
		protected bool _readonly = true;
		protected string _organization_id;

		/// <summary>
		/// True while unsaved edits exist. It is only changed through SetDirty, so the menu and the
		/// editable state follow it.
		/// </summary>
		protected bool _isDirty;
		/// <summary>
		/// When set, the edit/save and delete menu items are hidden and the destination field never
		/// becomes focusable.
		/// </summary>
		protected bool _stayReadonly;
		/// <summary>
		/// Stays false until OnCreate has finished, so the city and date handlers ignore events
		/// raised while views are being filled in.
		/// </summary>
		protected bool _isInitialized;

		/// <summary>
		/// Makes Save call AddExpenseRecord instead of an update. It also makes a save with no
		/// changes show a message instead of calling PostSave.
		/// </summary>
		protected bool _newAllowance;

		/// <summary>
		/// _spec1 is the travel start, whose Date1 is departure; _spec2 is the travel end, whose
		/// Date2 is the return. Save makes each a single-day specification.
		/// </summary>
		protected TravelSpecification _spec1;
		protected TravelSpecification _spec2;

		/// <summary>
		/// Set after a successful save so that a later back press reports a change to the caller.
		/// </summary>
		protected bool _hasChanged;

		/// <summary>
		/// Reports offered by the expense report chooser, excluding reports with rejected records
		/// and IsFtg reports.
		/// </summary>
		protected IList<ExpenseReport> _ongoingExpenseReports = new List<ExpenseReport>();
		protected bool _disableExpenseReportChange;
		protected ExpenseReport _report;
		/// <summary>
		/// True between creating a report in the chooser and saving. Save then stores the report
		/// and links the record to it.
		/// </summary>
		protected bool _newReportWasCreated;

		/// <summary>
		/// Stored deductions and accommodations removed by a date change. They are flagged Delete
		/// and held here until Save appends them back, so the deletion reaches the store.
		/// </summary>
		protected List<TravelDeduction> _deductionsMarkDeleted = new List<TravelDeduction>();
		protected List<TravelAccomodation> _accommodationsMarkDeleted = new List<TravelAccomodation>();

		protected ExpenseCategory _category;

		protected List<AccommodationType> _accommodationTypes;
		protected bool _hasAccommodationTypes;

		protected int _currentlySelectedActivityIndex;

		/// <summary>
		/// Last date picked in either picker. GetDefaultDate hands it out, so the second picker
		/// opens at the date of the first choice.
		/// </summary>
		protected DateTime _previouslySelectedDate = DateTime.Now;

		protected Button _btnAddDeduction;


		protected TextInputLayout _tlActivity;
		protected TextInputLayout _tlCity;
		protected TextInputLayout _tlAccomodation;

		/// <summary>
		/// Shown only while Save validates custom fields.
		/// </summary>
		private ProgressDialog _progressDlg;
		/// <summary>
		/// Routes CoreFacade.Synchronized to the update and upload handlers. Being non-null also
		/// tells OnDestroy that OnCreate got past its early exit.
		/// </summary>
		protected SynchronizedHelper _syncHelper;

		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Leaves before any subscription is made. _syncHelper stays null, so OnDestroy skips
			// the Jint pop and the sync unsubscribe.
			if (Application.TheApplication.GotUnAuthenticationEvent)
			{
				Finish();
				return;
			}
			Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

			SetContentView(Resource.Layout.subsistenceallowance);
			_root = FindViewById<LinearLayout>(Resource.Id.llMain);

			_progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progressDlg.Indeterminate = true;
			_progressDlg.SetCancelable(false);
			_progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));

			// Pushes a Jint engine while a report transaction is open; OnDestroy pops it under the
			// same condition.
			if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
				CoreFacade.Instance.PushJintEngine();

			// Registers this activity as the script callback and selects the expense record
			// container, so custom field scripts act on this record.
			CoreFacade.Instance.SetJintCallback(this);

			CoreFacade.Instance.SetContainer(CustomFieldContainerType.EXPENSE_RECORD);

			_syncHelper = new SynchronizedHelper
			{
				ExpensesUpdateHandler = HandleExpensesUpdated,
				ExpensesUploadHandler = HandleExpensesUploaded
			};

			// Report currently selected app-wide, which may be null. For an existing record it is
			// then looked up from the record's own report id.
			_report = (ExpenseReport) Application.TheApplication.ExpenseReport;

			CoreFacade.Instance.Synchronized += _syncHelper.Handler;

			// After a recreate the organization id comes from the saved bundle; otherwise it comes
			// from the intent.
			if (savedInstanceState == null)
			{
				_organization_id = Intent.GetStringExtra("param_organization_id");
			}
			else
			{	// Restore values from savedInstanceState
				_organization_id = savedInstanceState.GetString("param_organization_id", "");
			}

			_disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);

			_organization = CoreFacade.Instance.GetOrganization(_organization_id);
			if (_organization != null)
			{
				_ongoingExpenseReports = CoreFacade.Instance.GetOngoingExpenseReports(_organization.Id).Where(r => r.HasRejectedExpenseRecords == false && !r.IsFtg).ToList();

				// Color resource strings come as "#AARRGGBB", so Substring(3) drops "#" and alpha
				// and leaves the same six hex digits that Substring(1) leaves of "#RRGGBB". A
				// different brand accent, or a device below Lollipop, switches to the post-login
				// theme.
				if (!string.IsNullOrEmpty(_organization.AccentColor) && (Resources.GetString(Resource.Color.colorAccent).Substring(3) != _organization.AccentColor.Substring(1)
					|| Build.VERSION.SdkInt < BuildVersionCodes.Lollipop))
					SetTheme(Resource.Style.SparaKvittot_Theme7_Back_postlogin);
			}

			_stayReadonly = Intent.GetBooleanExtra("param_stay_readonly", false);
			_readonly = Intent.GetBooleanExtra("param_readonly", false);

			var categoryId = Intent.GetStringExtra("param_category_id");

			_recordId = Intent.GetStringExtra("param_expense_record_id");
			// An empty record id means a new allowance.
			if (string.IsNullOrEmpty(_recordId))
			{
				_newAllowance = true;

				_record = new ExpenseRecord();
				_record.OrganizationId = _organization_id;
				_record.CategoryId = categoryId;
				// The category must be read before InitializeAccomodations, which reads it.
				_category = _record.GetExpenseCategory();

				InitializeAccomodations();

				// Creates the verification on the record; it is read back on the next line.
				CoreFacade.Instance.PrepareSubsistenceAllowaceVerification(_record, _organization_id, categoryId);
				_travelExpense = _record.TravelExpenseVerification;

				// The "N" format gives 32 hex digits without hyphens.
				_record.Id = Guid.NewGuid().ToString("N");
				_record.DateCreated = Utilities.ToUTC(DateTime.Now);
				if (_report != null)
					_record.ExpenseReportId = _report.Id;

				// A new record starts with exactly two specifications, start and end. Both pickers
				// begin at DateTime.MinValue, which Save rejects until dates are picked.
				_spec1 = new TravelSpecification();
				_spec1.IsTravelStart = true;
				_spec2 = new TravelSpecification();
				_spec2.IsTravelEnd = true;

				_travelExpense.Specifications = new List<TravelSpecification>();
				_travelExpense.Specifications.Add(_spec1);
				_travelExpense.Specifications.Add(_spec2);
				_travelExpense.Deductions = new List<TravelDeduction>();
				_travelExpense.Accomodations = new List<TravelAccomodation>();

				// Both pickers share HandleDateChange, HandlePreSetDate and GetDefaultDate. The
				// DateTimeChangeArgs tells those handlers which date and which specification an
				// event belongs to.
				_etDate1 = new DateTimePickerFloatEdit(this, StringResourceAccessor.GetString("SPECIFY_TRAVEL_BEGIN"), StringResourceAccessor.GetString("TRAVEL_DAY"),
					HandleDateChange,
					DateTime.MinValue,
					new SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs { WhichDate = SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE1, Specification = _spec1},
					false,
					HandlePreSetDate,
					GetDefaultDate,
					_organization);
				_etDate2 = new DateTimePickerFloatEdit(this, StringResourceAccessor.GetString("SPECIFY_TRAVEL_END"), StringResourceAccessor.GetString("RETURN_HOME"),
					HandleDateChange,
					DateTime.MinValue,
					new SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs { WhichDate = SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE2, Specification = _spec2 },
					false,
					HandlePreSetDate,
					GetDefaultDate,
					_organization);
			}
			else
			{
				//Get expense record from existing record id
				var expenseRecord = await Helpers.GetExpenseRecordAsync(SupportFragmentManager, this, _recordId);
				// The helper's result only decides whether to continue; a null result cancels the
				// screen. The record actually edited is read from CoreFacade by id below.
				if (expenseRecord == null)
				{
					SetResult(Result.Canceled);
					Finish();
					return;
				}

				_record = CoreFacade.Instance.GetExpenseRecord(_recordId);

				CoreFacade.Instance.PrepareSubsistenceAllowaceVerification(_record);

				// Without an app-wide report, the record's own report is shown in the report
				// field.
				if (_report == null && !string.IsNullOrEmpty(_record.ExpenseReportId))
					_report = CoreFacade.Instance.GetExpenseReport(_record.ExpenseReportId);

				_travelExpense = _record.TravelExpenseVerification as TravelExpenseVerification;

				// Null lists are replaced so later Count, AddRange and RemoveAt calls work.
				if (_travelExpense.Deductions == null)
					_travelExpense.Deductions = new List<TravelDeduction>();
				if (_travelExpense.Accomodations == null)
					_travelExpense.Accomodations = new List<TravelAccomodation>();

				// The first specification is the start and the last is the end; any in between are
				// left as they are.
				if (_travelExpense.Specifications != null
					&& _travelExpense.Specifications.Count > 1)
				{
					_spec1 = _travelExpense.Specifications[0];
				}

				InitializeAccomodations();

				if (_travelExpense.Specifications != null
					&& _travelExpense.Specifications.Count > 1)
				{
					_spec2 = _travelExpense.Specifications[_travelExpense.Specifications.Count - 1];
				}

				// The start picker takes the first specification's Date1 and the end picker the
				// last specification's Date2.
				_etDate1 = new DateTimePickerFloatEdit(this, StringResourceAccessor.GetString("SPECIFY_TRAVEL_BEGIN"), StringResourceAccessor.GetString("TRAVEL_DAY"),
					HandleDateChange,
					_travelExpense.Specifications[0].Date1.Value,
					new SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs { WhichDate = SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE1, Specification = _spec1},
					_readonly,
					HandlePreSetDate,
					GetDefaultDate,
					_organization);
				_etDate2 = new DateTimePickerFloatEdit(this, StringResourceAccessor.GetString("SPECIFY_TRAVEL_END"), StringResourceAccessor.GetString("RETURN_HOME"),
					HandleDateChange,
					_travelExpense.Specifications[_travelExpense.Specifications.Count - 1].Date2.Value,
					new SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs { WhichDate = SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE2, Specification = _spec2},
					_readonly,
					HandlePreSetDate,
					GetDefaultDate,
					_organization);
				// Seeding _city means a save without touching the destination keeps the stored
				// title.
				_city = _travelExpense.Title;

				_category = _record.GetExpenseCategory();
			}


			_btnAddDeduction = new Button(this);
			_btnAddDeduction.Text = StringResourceAccessor.GetString("FOOD_AND_ACCOMMODATION");
			_btnAddDeduction.Click += HandleButtonDeductions;
			// Destination field. Its text is set before AfterTextChanged is attached, so seeding
			// it does not mark the screen dirty.
			var v4 = LayoutInflater.Inflate(Resource.Layout.uispinnerandedittext, null);
			var lp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
			_tlCity = v4.FindViewById<TextInputLayout>(Resource.Id.tl);
			_tlCity.Hint = StringResourceAccessor.GetString("TRAVEL_DESTINATION");
			_tlCity.EditText.Text = _travelExpense.Title;
			_tlCity.EditText.AfterTextChanged += HandleCityChange;
			_tlCity.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
			Helpers.SetupBranding(_tlCity, _organization, this);

			var v2 = LayoutInflater.Inflate(Resource.Layout.uispinnerandedittext, null);
			// Expense report field. It cannot take focus or typing; a tap opens the chooser, and
			// the field is added only when an organization was found.
			_tlActivity = v2.FindViewById<TextInputLayout>(Resource.Id.tl);
			_tlActivity.Hint = StringResourceAccessor.GetString("EXPENSE_REPORT");
			_tlActivity.EditText.Focusable = false;
			_tlActivity.EditText.InputType = InputTypes.Null;
			if (_report != null)
				_tlActivity.EditText.Text = _report.Name;
			_tlActivity.EditText.Click += HandleActivityChange;

			var v3 = LayoutInflater.Inflate(Resource.Layout.uispinnerandedittext, null);
			var lpAccomodation = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
			v3.LayoutParameters = lpAccomodation;
			_tlAccomodation = v3.FindViewById<TextInputLayout>(Resource.Id.tl);
			_tlAccomodation.Hint = StringResourceAccessor.GetString("ACCOMMODATION");
			_tlAccomodation.EditText.Focusable = false;
			_tlAccomodation.EditText.InputType = InputTypes.Null;
			// The label resource key is built from the type, e.g. "ACCOMMODATION_TYPE_" plus the
			// stored type value.
			if (_travelExpense.AccommodationType != null)
				_tlAccomodation.EditText.Text = StringResourceAccessor.GetString("ACCOMMODATION_TYPE_" + _travelExpense.AccommodationType);
			// The accommodation chooser is added only for new allowances whose category defines
			// types. With exactly one type, that type is chosen at once.
			if (_hasAccommodationTypes
				&& _newAllowance)
			{
				_root.AddView(v3);

				if (_accommodationTypes.Count == 1)
				{
					_travelExpense.AccommodationType = _accommodationTypes[0].Type;
					_tlAccomodation.EditText.Text = StringResourceAccessor.GetString("ACCOMMODATION_TYPE_" + _travelExpense.AccommodationType);
				}
			}
			_tlAccomodation.EditText.Click += HandleAccomodationChange;

			_root.AddView(v4);
			if (_organization != null)
				_root.AddView(v2);
			_root.AddView(_etDate1.View);
			_root.AddView(_etDate2.View);

			// One control per custom field definition. Both callbacks write the value through
			// CoreFacade and mark the screen dirty.
			foreach (CustomFieldDefinition def in CoreFacade.Instance.GetCustomFieldDefinitions())
				CustomFieldHelper.CreateControl(def, this, _customViews, _root, _organization, this, (defValue, value) =>
				{ 
					CoreFacade.Instance.SetValue(defValue, value);
					SetDirty(true);
					return 1;
				},
				(defListValue, cfvt) =>
				{
					CoreFacade.Instance.SetListValue(defListValue, cfvt);
					SetDirty(true);
					return 1;
				}, 
				_record);

			_btnAddDeduction.LayoutParameters = lp;
			_root.AddView(_btnAddDeduction);

			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			SupportActionBar.Title = Utilities.GetStringByBookingCountry("SUBSISTENCE_ALLOWANCE_DOMESTIC");
			
			// Applies the read-only state before _isInitialized is set, so the handlers are still
			// muted.
			EnableDisableUI();
			_isInitialized = true;
		}

		/// <summary>
		/// Sends an optional cancel button down the same path as a back press, including the
		/// lose-changes prompt.
		/// </summary>
		private void AddOnClickToCancelButton()
		{
			if (_cancelButton != null)
				_cancelButton.Click += (object o, EventArgs e) =>
				{
					OnBackPressed();
				};
		}

		/// <summary>
		/// Behaves like the save menu action. A dirty record with no deductions asks for
		/// confirmation before Save, and a read-only screen ignores the click.
		/// </summary>
		private void AddOnClickToSaveButton()
		{
			if (_saveButton != null)
				_saveButton.Click += (object o, EventArgs e) =>
				{
					if (!_readonly)
					{
						if (_isDirty
							&& _travelExpense.Deductions.Count == 0)
						{
							new DialogHelper(SupportFragmentManager, this)
							 .AskForConfirmation(
								 StringResourceAccessor.GetString("WARNING"),
								 StringResourceAccessor.GetString("UNCHECKED_DEDUCTIONS") + "\r\n" + 
									StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"),
								 StringResourceAccessor.GetString("YES"),
								 StringResourceAccessor.GetString("NO"),
								 result =>
								 {
									 if (result.Result == DialogHelper.DialogResult.OK)
									 {
										 Save();
									 }
								 });
						}
						else
						{
							Save();
						}
					}
				};
		}

		/// <summary>
		/// Behaves like the delete menu action. It marks the record DELETED and updates it; a null
		/// update result cancels, otherwise the changed flags go back to the caller.
		/// </summary>
		private void AddOnClickToDeleteButton()
		{
			if (_deleteButton != null)
				_deleteButton.Click += (object o, EventArgs e) =>
				{
					new DialogHelper(SupportFragmentManager, this)
						.AskForConfirmation(
							StringResourceAccessor.GetString("WARNING"),
							StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"),
							StringResourceAccessor.GetString("OK"),
							StringResourceAccessor.GetString("CANCEL"),
							async result =>
							{
								if (result.Result == DialogHelper.DialogResult.OK)
								{
									_record.Status = StatusType.DELETED;
									if (await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record) == null)
									{
										SetResult(Result.Canceled);
										Finish();
									}
									else
									{
										Intent returnIntent = new Intent();
										returnIntent.PutExtra("param_expenserecord_changed", true);
										returnIntent.PutExtra("param_subsistence_allowance_changed", true);
										SetResult(Result.Ok, returnIntent);
										Finish();
									}
								}
							});
				};
		}

		/// <summary>
		/// Sets the type list only when the category has allowance settings with at least one
		/// accommodation type. Otherwise both fields keep their previous values.
		/// </summary>
		private void InitializeAccomodations()
		{
			if (_category != null
				&& _category.AllowanceSettings != null)
			{
				_hasAccommodationTypes = _category.AllowanceSettings.AccommodationTypes != null
										 && _category.AllowanceSettings.AccommodationTypes.Count > 0;

				if (_hasAccommodationTypes)
				{
					_accommodationTypes = _category.AllowanceSettings.AccommodationTypes;					
				}
			}
		}

		/// <summary>
		/// Builds labels in the same order as _accommodationTypes, so the selected index maps
		/// straight back to a type. The current type is preselected, with index 0 when none
		/// matches.
		/// </summary>
		private void HandleAccomodationChange(object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard(this);

			int selectedIndex = 0;
			string[] options = new string[_accommodationTypes.Count];
			for (int i = 0; i < _accommodationTypes.Count; ++i)
			{
				options[i] = StringResourceAccessor.GetString("ACCOMMODATION_TYPE_" + _accommodationTypes[i].Type);
				if (_accommodationTypes[i].Type == _travelExpense.AccommodationType)
				{
					selectedIndex = i;
				}
			}

			new DialogHelper(SupportFragmentManager, this)
			 .AskForOption(
				 StringResourceAccessor.GetString("ACCOMMODATION_TYPE"),
				 options,
				 selectedIndex,
				 result =>
				 {
					 if (result.Result == DialogHelper.DialogResult.OK)
					 {
						 _travelExpense.AccommodationType = _accommodationTypes[result.Selected].Type;
						 _tlAccomodation.EditText.Text = options[result.Selected];
						 SetDirty(true);
					 }
				 });
		}

		private void HandleSynchronized(object sender, EventArgs args)
		{
			_syncHelper.Delegate(sender, args);
		}

		/// <summary>
		/// Acts only when the finished upload lists this record's Identifier. It then reloads the
		/// record and re-points the verification and the start and end specifications; a null
		/// reload keeps the current state.
		/// </summary>
		private void HandleExpensesUploaded(object sender, UploadFinishedEventArgs args)
		{
			if (!string.IsNullOrEmpty(_record.Id)
				&& args.AffectedIdentifiers != null
				&& args.AffectedIdentifiers.Count > 0
				&& args.AffectedIdentifiers.Contains(_record.Identifier))
			{
				var record = CoreFacade.Instance.GetExpenseRecord(_record.Id);
				if (record != null)
				{
					_record = record;
					_travelExpense = _record.TravelExpenseVerification;
					if (_travelExpense != null
						&& _travelExpense.Specifications != null
						&& _travelExpense.Specifications.Count > 1)
					{
						_spec1 = _travelExpense.Specifications[0];
						_spec2 = _travelExpense.Specifications[_travelExpense.Specifications.Count - 1];
					}
				}
			}
		}

		/// <summary>
		/// Same reload as for uploads, triggered when an update run reports this record's
		/// Identifier.
		/// </summary>
		private void HandleExpensesUpdated(object sender, UpdateFinishedEventArgs args)
		{
			if (!string.IsNullOrEmpty(_record.Id)
				&& args.AffectedIdentifiers != null
				&& args.AffectedIdentifiers.Count > 0
				&& args.AffectedIdentifiers.Contains(_record.Identifier))
			{
				var record = CoreFacade.Instance.GetExpenseRecord(_record.Id);
				if (record != null)
				{
					_record = record;
					_travelExpense = _record.TravelExpenseVerification;
					if (_travelExpense != null
						&& _travelExpense.Specifications != null
						&& _travelExpense.Specifications.Count > 1)
					{
						_spec1 = _travelExpense.Specifications[0];
						_spec2 = _travelExpense.Specifications[_travelExpense.Specifications.Count - 1];
					}
				}
			}
		}

		/// <summary>
		/// Any unauthorized access reported by Utilities closes this screen.
		/// </summary>
		private void HandleUnauthorizedAccess(object sender, EventArgs e)
		{
			Finish();
		}

		/// <summary>
		/// Undoes the subscriptions made in OnCreate. Each one is guarded, since OnCreate may have
		/// returned early.
		/// </summary>
		protected override void OnDestroy()
		{
			if (_syncHelper != null && CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
				CoreFacade.Instance.PopJintEngine();

			CoreFacade.Instance.SetJintCallback(null);			
			if (_syncHelper != null)
				CoreFacade.Instance.Synchronized -= _syncHelper.Handler;

			if (_tlCity != null)
				_tlCity.EditText.AfterTextChanged -= HandleCityChange;
			if (_btnAddDeduction != null)
				_btnAddDeduction.Click -= HandleButtonDeductions;
			Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

			base.OnDestroy();
		}

		/// <summary>
		/// Shows the delete item whenever a menu exists. The destination is editable only when
		/// neither read-only flag is set, and the pickers follow _readonly alone.
		/// </summary>
		private void EnableDisableUI()
		{
			if (_menu != null)
			{
				var button = _menu.FindItem(Resource.Id.action_delete);
				if (button != null)
				{
					button.SetVisible(true);
				}
			}

			if (!_stayReadonly && !_readonly)
			{
				_tlCity.EditText.FocusableInTouchMode = true;
				_tlCity.EditText.Focusable = true;
			}
			else
			{
				_tlCity.EditText.FocusableInTouchMode = false;
				_tlCity.EditText.Focusable = false;

				_tlCity.EditText.SetTextColor(Color.LightGray);
				_tlActivity.EditText.SetTextColor(Color.LightGray);
			}

			_etDate1.Readonly = _readonly;
			_etDate2.Readonly = _readonly;
		}

		/// <summary>
		/// Passes the record and its lists through Application properties and the dates as
		/// yyyy-MM-dd extras. On first use with no deductions, it copies the picker dates into the
		/// specifications and generates deductions from the category.
		/// </summary>
		private void HandleButtonDeductions(object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard(this);

			Application.TheApplication.ExpenseRecord = _record;
			Intent intent = new Intent(this, typeof(SubsistenceAllowanceDedutionActivity));
			intent.PutExtra("DATE1", _etDate1.Date.ToString("yyyy-MM-dd"));
			intent.PutExtra("DATE2", _etDate2.Date.ToString("yyyy-MM-dd"));

			if (_travelExpense.Deductions.Count > 0)
			{
				Application.TheApplication.TravelDedutions = _travelExpense.Deductions;
			}
			else
			{
				_spec1.Date1 = _etDate1.Date;
				_spec2.Date2 = _etDate2.Date;
				_travelExpense.AddDeductions(_category);
				Application.TheApplication.TravelDedutions = _travelExpense.Deductions;
			}

			if (_travelExpense.Accomodations.Count > 0)
			{
				Application.TheApplication.TravelAccommodations = _travelExpense.Accomodations;
			}
			else
			{
				// An empty accommodation list is passed as null rather than as an empty list.
				Application.TheApplication.TravelAccommodations = null;
			}

			intent.PutExtra("param_stay_readonly", _readonly);
			intent.PutExtra("param_readonly", _readonly);
			intent.PutExtra("param_organization_id", _organization_id);
			// Request code 29 is the one OnActivityResult matches to take the edited lists back.
			StartActivityForResult(intent, 29);
		}

		/// <summary>
		/// Chooser rows: 0 means no report, 1 creates a new report, and row i+2 is ongoing report
		/// i. With three reports and the record in report 1, row 3 is preselected; picking row 4
		/// links report 2.
		/// </summary>
		private void HandleActivityChange(object sender, EventArgs args)
		{
			if (_disableExpenseReportChange)
				return;

			Helpers.HideSoftKeyboard(this);

			if (_record == null || _ongoingExpenseReports == null)
			{
				return;
			}

			int currentReportIndex = -1;
			string[] categories = new string[_ongoingExpenseReports.Count + 2];
			categories[0] = StringResourceAccessor.GetString("NO_ACTIVITY");
			categories[1] = StringResourceAccessor.GetString("NEW_EXPENSE_REPORT");
			for (int i = 0; i < _ongoingExpenseReports.Count; ++i)
			{
				ExpenseReport report = _ongoingExpenseReports[i];

				if (report == null)
				{
					Utilities.WriteLine("WTF!!!");
				}
				else if (report.Id == _record.ExpenseReportId)
				{
					currentReportIndex = i;
				}

				categories[i + 2] = report.Name;
			}

			new DialogHelper(SupportFragmentManager, this)
			 .AskForOption(
				 StringResourceAccessor.GetString("SELECT_ACTIVITY"),
				 categories,
				 (currentReportIndex != -1) ? currentReportIndex + 2 : 0,
				 result =>
				 {
					 if (result.Result == DialogHelper.DialogResult.OK)
					 {
						 // Row 0 unlinks the record and forgets a report created earlier in this
						 // session.
						 if (result.Selected == 0)
						 {
							 _record.ExpenseReportId = null;
							 _tlActivity.EditText.Text = null;

							 SetDirty(true);
							 _newReportWasCreated = false;
						 }
						 else if (result.Selected == 1)
						 {
							 // The default name is the prefix plus first and last name. A missing
							 // part becomes an empty string, so its separating space remains.
							 string reportName = string.Format("{0} {1} {2}", StringResourceAccessor.GetString("EXPENSE_REPORT_PREFIX"), (CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.FirstName) ? CoreFacade.Instance.Person.FirstName : string.Empty), (CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.LastName) ? CoreFacade.Instance.Person.LastName : string.Empty));

							 new DialogHelper(SupportFragmentManager, this)
							   .EditValue(
							  StringResourceAccessor.GetString("NEW_EXPENSE_REPORT"),
							  reportName,
							  false,
							  false,
							  false,
							  StringResourceAccessor.GetString("NAME"),
							  resultName =>
							  {
								  if (resultName.Result == DialogHelper.DialogResult.OK)
								  {
									  // The report is created now, but it is stored and linked to
									  // the record only in Save.
									  _report = CoreFacade.Instance.CreateExpenseReport((string)resultName.Value1, _organization_id);
									  _tlActivity.EditText.Text = resultName.Value1;
									  _newReportWasCreated = true;

									  SetDirty(true);
								  }
							  },
							  null);
						 }
						 else if (currentReportIndex == -1 || result.Selected != (currentReportIndex + 2))
						 {
							 _record.ExpenseReportId = _ongoingExpenseReports[result.Selected - 2].Id;
							 _tlActivity.EditText.Text = _ongoingExpenseReports[result.Selected - 2].Name;
							 SetDirty(true);
							 _newReportWasCreated = false;
						 }
					 }
				 });
		}

		/// <summary>
		/// Keeps the typed destination in _city and marks the screen dirty, once OnCreate has
		/// finished.
		/// </summary>
		private void HandleCityChange(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			if (_isInitialized)
			{
				_city = e.Editable.ToString();
				SetDirty(true);
			}
		}

		/// <summary>
		/// Runs before a picker applies a change and answers through task. Only a date or time
		/// change to the trip's start or end, with deductions present, prompts a warning, since
		/// HandleDateChange would discard them. Every path completes the task exactly once: with
		/// the dialog answer, or with true.
		/// </summary>
		private void HandlePreSetDate(DateChangedArgs.UpdateType updateType, object callbackArgs, TaskCompletionSource<bool> task)
		{
			SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs args = callbackArgs as SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs;

			bool showDialog = false;
			if (args.Specification.IsTravelStart
				&& (args.WhichDate == SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE1))
			{
				showDialog = true;
			}
			else if (args.Specification.IsTravelEnd
				&& (args.WhichDate == SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE2))
			{
				showDialog = true;
			}

			if (showDialog)
			{
				if (updateType == DateChangedArgs.UpdateType.DATE
					|| updateType == DateChangedArgs.UpdateType.TIME)
				{
					if (_travelExpense.Deductions != null
						&& _travelExpense.Deductions.Count > 0)
					{
						new DialogHelper(SupportFragmentManager, this)
						 .AskForConfirmation(
							 StringResourceAccessor.GetString("WARNING"),
							 StringResourceAccessor.GetString("MEAL_DEDUCTIONS_EXIST_WARNING"),
							 StringResourceAccessor.GetString("YES"),
							 StringResourceAccessor.GetString("NO"),
							 result =>
							 {
								 if (result.Result == DialogHelper.DialogResult.OK)
								 {
									 task.SetResult(true);
								 }
								 else
								 {
									 task.SetResult(false);
								 }
							 });
						return;
					}
				}
			}

			task.SetResult(true);
		}

		/// <summary>
		/// Any date or time change removes all deductions and regenerates them from the new dates,
		/// then removes all accommodations without regenerating them.
		/// </summary>
		private void HandleDateChange(object sender, DateChangedArgs args)
		{
			if (_isInitialized)
			{
				SetDirty(true);

				if (args.TypeOfUpdate == DateChangedArgs.UpdateType.ALL
					|| args.TypeOfUpdate == DateChangedArgs.UpdateType.DATE
					)
				{
					// Only ALL or DATE updates are remembered for GetDefaultDate; a time-only
					// change keeps the earlier date.
					_previouslySelectedDate = args.Date;
				}

				if (args.TypeOfUpdate == DateChangedArgs.UpdateType.ALL
					|| args.TypeOfUpdate == DateChangedArgs.UpdateType.DATE
					|| args.TypeOfUpdate == DateChangedArgs.UpdateType.TIME
					)
				{
					// The loop runs backwards so RemoveAt does not shift items that are still
					// unvisited. Items without an Id were never stored, so they are simply
					// dropped.
					for (int i = _travelExpense.Deductions.Count - 1; i >= 0; --i)
					{
						var deduction = _travelExpense.Deductions[i];
						if (!string.IsNullOrEmpty(deduction.Id))
						{
							deduction.Delete = true;
							_deductionsMarkDeleted.Add(deduction);
						}
						_travelExpense.Deductions.RemoveAt(i);
					}

					SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs dtcArgs = args.Args as SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs;
					var specificationDateArgs = dtcArgs.WhichDate;
					// Only the date the event belongs to is copied into its specification before
					// AddDeductions rebuilds the list.
					if (specificationDateArgs == SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE1)
					{
						_spec1.Date1 = _etDate1.Date;
					}
					else if (specificationDateArgs == SubsistenceAllowanceInternationalActivity.DateTimeChangeArgs.WHICH_DATE.DATE2)
					{
						_spec2.Date2 = _etDate2.Date;
					}
					_travelExpense.AddDeductions(_category);

					for (int i = _travelExpense.Accomodations.Count - 1; i >= 0; --i)
					{
						var accommodation = _travelExpense.Accomodations[i];
						if (!string.IsNullOrEmpty(accommodation.Id))
						{
							accommodation.Delete = true;
							_accommodationsMarkDeleted.Add(accommodation);
						}
						_travelExpense.Accomodations.RemoveAt(i);
					}
				}
			}

			Utilities.WriteLine("Got date: {0}", args.Date.ToString("U"));
		}

		private DateTime GetDefaultDate()
		{
			return _previouslySelectedDate;
		}

		/// <summary>
		/// Only an Ok result from request 29 takes the deduction and accommodation lists back from
		/// the shared Application properties. Other non-Ok results go to the base class.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			if (resultCode == Result.Ok)
			{
				if (requestCode == 29)
				{
					_travelExpense.Deductions = Application.TheApplication.TravelDedutions;
					_travelExpense.Accomodations = Application.TheApplication.TravelAccommodations;
					SetDirty(true);
				}
			}
			else
			{
				base.OnActivityResult(requestCode, resultCode, data);
			}
		}

		/// <summary>
		/// Keeps the menu for PostSave and EnableDisableUI. In edit mode the save item is visible
		/// only while dirty, and SetDirty invalidates the menu so this runs again.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			_menu = menu;

			MenuInflater inflater = new MenuInflater(this);
			inflater.Inflate(Resource.Menu.menu_subsistenceallowance, menu);

			var button = _menu.FindItem(Resource.Id.action_edit_save);
			if (_stayReadonly)
			{
				button.SetVisible(false);
			}
			else if (_readonly)
			{
				button.SetIcon(Resource.Drawable.toolbar_edit);
				button.SetTitle(StringResourceAccessor.GetString("EDIT"));
			}
			else
			{
				button.SetIcon(Resource.Drawable.toolbar_save);
				button.SetTitle(StringResourceAccessor.GetString("SAVE"));
				button.SetVisible(_isDirty);
			}

			button = _menu.FindItem(Resource.Id.action_delete);
			if (_stayReadonly)
			{
				button.SetVisible(false);
			}
			else
			{
				button.SetTitle(StringResourceAccessor.GetString("DELETE"));
				if (_readonly)
				{
					button.SetVisible(false);
				}
				else
				{
					button.SetVisible(true);
				}
			}

			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Edit switches a read-only screen to editable and swaps in the save icon. Save warns when
		/// a dirty record has no deductions, and delete confirms, marks the record DELETED and
		/// finishes.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					OnBackPressed();
					return true;

				case Resource.Id.action_edit_save:
					var button = _menu.FindItem(Resource.Id.action_edit_save);
					if (_readonly)
					{
						_readonly = !_readonly;
						button.SetIcon(Resource.Drawable.toolbar_save);
						EnableDisableUI();
					}
					else
					{
						if (_isDirty
							&& _travelExpense.Deductions.Count == 0)
						{
							new DialogHelper(SupportFragmentManager, this)
							 .AskForConfirmation(
								 StringResourceAccessor.GetString("WARNING"),
								 StringResourceAccessor.GetString("UNCHECKED_DEDUCTIONS") + "\r\n" + 
									StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"),
								 StringResourceAccessor.GetString("YES"),
								 StringResourceAccessor.GetString("NO"),
								 result =>
								 {
									 if (result.Result == DialogHelper.DialogResult.OK)
									 {
										 Save();
									 }
								 });
						}
						else
						{
							Save();
						}
					}
					return true;

				case Resource.Id.action_delete:
					new DialogHelper(SupportFragmentManager, this)
							.AskForConfirmation(
								StringResourceAccessor.GetString("WARNING"),
								StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"),
								StringResourceAccessor.GetString("OK"),
								StringResourceAccessor.GetString("CANCEL"),
								async result =>
								{
									if (result.Result == DialogHelper.DialogResult.OK)
									{
										_record.Status = StatusType.DELETED;
										if (await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record) == null)
										{
											SetResult(Result.Canceled);
											Finish();
										}
										else
										{
											Intent returnIntent = new Intent();
											returnIntent.PutExtra("param_expenserecord_changed", true);
											returnIntent.PutExtra("param_subsistence_allowance_changed", true);
											SetResult(Result.Ok, returnIntent);
											Finish();
										}
									}
								});
					break;
			}

			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Unsaved edits trigger a discard prompt. Otherwise the caller gets Ok with the changed
		/// flag if a save happened earlier, or Canceled.
		/// </summary>
		public override void OnBackPressed()
		{
			Helpers.HideSoftKeyboard(this);
			if (_isDirty)
			{
				new DialogHelper(SupportFragmentManager, this)
				 .AskForConfirmation(
					 StringResourceAccessor.GetString("WARNING"),
					 StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
					 StringResourceAccessor.GetString("YES"),
					 StringResourceAccessor.GetString("NO"),
					 result =>
					 {
						 if (result.Result == DialogHelper.DialogResult.OK)
						 {
							 SetResult(Result.Canceled);
							 Finish();
						 }
					 });
				return;
			}
			else
			{
				if (_hasChanged)
				{
					Intent returnIntent = new Intent();
					returnIntent.PutExtra("param_subsistence_allowance_changed", true);
					SetResult(Result.Ok, returnIntent);
					Finish();
				}
				else
				{
					SetResult(Result.Canceled);
					Finish();
				}
			}

			base.OnBackPressed();
		}

		/// <summary>
		/// Both specifications must pass, and the return may not come before departure. A start on
		/// day 5 with a return on day 3 fails the last check.
		/// </summary>
		private bool AllowanceValid()
		{
			bool valid = ValidateSpecification(_spec1);
			if (valid)
				valid = ValidateSpecification(_spec2);
			if (valid)
				valid = !(_spec2.Date2 < _spec1.Date1);
			return valid;
		}

		/// <summary>
		/// Needs both dates set and equal. Save sets Date1 and Date2 of each specification to the
		/// same picker date first, so this mainly catches unset dates and a null specification.
		/// </summary>
		private bool ValidateSpecification(TravelSpecification specification)
		{
			bool valid = true;

			if (specification == null
				|| specification.Date1 == DateTime.MinValue
				|| specification.Date2 == DateTime.MinValue
				|| specification.Date2 != specification.Date1)
			{
				valid = false;
			}

			return valid;
		}

		/// <summary>
		/// Runs in order: the last-update check, custom field validation, the no-change shortcut,
		/// date checks, destination, the pending-delete merge, the report link, then the store
		/// call.
		/// </summary>
		private async void Save()
		{
			if (!await Helpers.CheckExpenseLastUpdate(SupportFragmentManager, this, _recordId))
				return;

			_progressDlg.Show();

			if (!await CheckCustomFields())
			{
				_progressDlg.Dismiss();
				return;
			}

			_progressDlg.Dismiss();
			// With no edits, a new allowance only shows a message, while an existing one returns
			// to read-only through PostSave.
			if (!_isDirty)
			{
				if (_newAllowance)
				{
					new Helpers.SKSnackBar(_root, StringResourceAccessor.GetString("NO_CHANGES_TO_SAVE"), "", Helpers.SKSnackBar.Length.SHORT, false, false);
					return;
				}
				else
				{
					PostSave();
					return;
				}
			}

			Helpers.HideSoftKeyboard(this);

			// DateTime.MinValue means the picker was never set.
			if (_etDate1.Date == DateTime.MinValue
				|| _etDate2.Date == DateTime.MinValue)
			{
				new Helpers.SKSnackBar(_root, Utilities.GetStringByBookingCountry("ALLOWANCE_INVALID_DATES_SPECIFIED_MISSING_DATES"), StringResourceAccessor.GetString("CLOSE"), Helpers.SKSnackBar.Length.INDEFINITE, false, false);
				return;
			}

			if (_travelExpense.Specifications == null)
			{
				_travelExpense.Specifications = new List<TravelSpecification>();
			}
			// Each specification becomes single-day: the start holds departure day and the end
			// holds return day.
			_spec1.Date1 = _etDate1.Date;
			_spec1.Date2 = _etDate1.Date;
			_spec2.Date1 = _etDate2.Date;
			_spec2.Date2 = _etDate2.Date;

			if (!AllowanceValid())
			{
				new Helpers.SKSnackBar(_root, StringResourceAccessor.GetString("ALLOWANCE_INVALID_DATES_SPECIFIED"), StringResourceAccessor.GetString("CLOSE"), Helpers.SKSnackBar.Length.INDEFINITE, false, false);
				return;
			}

			var destinations = CoreFacade.Instance.GetDestinations(_record.OrganizationId);
			var category = _record.GetExpenseCategory();
			// Defaults to the destination with isocode "SWE", replaced by the category's home
			// destination when one is set. If nothing matches, the country ids stay as they were.
			Destination dest = destinations.FirstOrDefault(c => c.Isocode == "SWE");
			if (category.HomeDestinationId != null)
			{
				dest = destinations.FirstOrDefault(c => c.Id == category.HomeDestinationId);
			}
			if (dest != null)
			{
				_spec1.CountryId = dest.Id;
				_spec2.CountryId = dest.Id;
			}

			_travelExpense.Title = _city;
			// Appends the items removed by date changes, flagged Delete, so the store removes
			// them; the pending lists are then emptied.
			_travelExpense.Deductions.AddRange(_deductionsMarkDeleted);
			_travelExpense.Accomodations.AddRange(_accommodationsMarkDeleted);
			_deductionsMarkDeleted.Clear();
			_accommodationsMarkDeleted.Clear();

			// A report created in the chooser is stored now, and the record is linked and marked
			// changed.
			if (_report != null && _newReportWasCreated)
			{
				_record.ExpenseReportId = _report.Id;
				_record.IsChanged = true;
				CoreFacade.Instance.AddExpenseReport(_report, true);
			}

			if (_newAllowance)
			{
				CoreFacade.Instance.AddExpenseRecord(_record, true, true);
			}
			else
			{
				// A null update result cancels and closes the screen.
				if (await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record) == null)
				{
					SetResult(Result.Canceled);
					Finish();
					return;
				}
			}

			_newReportWasCreated = false;
			SetDirty(false);
			_hasChanged = true;
			_newAllowance = false;

			// Returns the changed flags and finishes. PostSave still runs on this instance
			// afterwards.
			Intent returnIntent = new Intent();
			returnIntent.PutExtra("param_expenserecord_changed", true);
			returnIntent.PutExtra("param_subsistence_allowance_changed", true);
			SetResult(Result.Ok, returnIntent);
			Finish();

			PostSave();
		}

		/// <summary>
		/// Flips _readonly and restores the edit icon, taking a just-saved edit screen back to
		/// read-only.
		/// </summary>
		private void PostSave()
		{
			var button = _menu.FindItem(Resource.Id.action_edit_save);
			button.SetIcon(Resource.Drawable.toolbar_edit);
			_readonly = !_readonly;
			EnableDisableUI();
		}

		/// <summary>
		/// Invalidates the options menu only when becoming dirty, so the save item appears, and
		/// always re-applies the editable state.
		/// </summary>
		private void SetDirty(bool dirty)
		{
			_isDirty = dirty;

			if (_isDirty)
			{
				this.InvalidateOptionsMenu();
			}

			EnableDisableUI();
		}

		/// <summary>
		/// Lets every script-driven property change go ahead.
		/// </summary>
		public bool BeforePropertyChanged(object[] definitions)
		{
			return true;
		}

		public void PropertyChanged(object [] objDefinitions)
		{
			CustomFieldHelper.PropertyChanged(objDefinitions, this, _customViews);
		}

		public void PropertyStatusChanged(object [] objDefinitions)
		{
			CustomFieldHelper.PropertyStatusChanged(objDefinitions, this, _customViews);
		}

		public void ExternalReceiptLoaded(object receipt)
		{
		}

		public void Confirm(string definitionId, string dialogText)
		{
		}

		/// <summary>
		/// Optionally fills the record from the current container values first, then serializes the
		/// whole record for the script engine.
		/// </summary>
		public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true)
		{
			if (populateContainerObject)
			{
				CoreFacade.Instance.PopulateContainer((object)_record);
			}
			return core.SAL.Helpers.SerializeAll((object)_record);
		}

		private readonly Hashtable _customViews = new Hashtable();

		/// <summary>
		/// Clears a list custom field by setting a tag with a null Id and Value, then marks the
		/// screen dirty.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e)
		{
			var tag = (v.Tag) as CustomFieldDefinitionTag;

			return CustomFieldHelper.OnTouch(v, e, (arg1, arg2) =>
			{
				CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, new CustomFieldValueTag
				{
					Id = null,
					Value = null,
					SortOrder = -1
				});
				SetDirty(true);
				return 1;
			});
		}

		/// <summary>
		/// Stores the list entry picked in a custom field list on that field's definition and marks
		/// the screen dirty.
		/// </summary>
		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
			var tag = (view.Tag) as CustomFieldDefinitionTag;

			CustomFieldHelper.OnItemClick(parent, view, position, id, (def, tag2) =>
			{
				CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, tag2);
				SetDirty(true);
				return 1;
			});
		}

		/// <summary>
		/// Resolves true when validation finds nothing or the user chooses to save anyway. It
		/// resolves false when the user declines or an error blocks saving, in which case an alert
		/// is shown.
		/// </summary>
		private async Task<bool> CheckCustomFields()
		{
			var tcs = new TaskCompletionSource<bool>();

			var validationResult = await CoreFacade.Instance.Validate(_record.Verification.Identifier);
			if (validationResult.Count > 0)
			{
				if (ValidateResponse.CanSave(validationResult))
				{
					new DialogHelper(SupportFragmentManager, this)
						.AskForConfirmation(
							StringResourceAccessor.GetString("VALIDATION_FAILED"),
							ValidateResponse.FormatText(validationResult) + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"),
							StringResourceAccessor.GetString("YES"),
							StringResourceAccessor.GetString("NO"),
							result =>
							{
								if (result.Result == DialogHelper.DialogResult.OK)
								{
									tcs.SetResult(true);
								}
								else
								{
									tcs.TrySetResult(false);
								}
							});
				}
				else
				{
					new Helpers.Alert(ValidateResponse.FormatFatalText(validationResult), StringResourceAccessor.GetString("ERROR"), this);
					tcs.SetResult(false);
				}
			}
			else
			{
				tcs.SetResult(true);
			}

			return await tcs.Task;
		}
	}
}

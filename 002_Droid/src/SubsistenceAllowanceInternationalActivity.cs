/*
 * Creates or edits an international subsistence allowance expense record. The record's travel is
 * an ordered list of travel specifications: a start leg, a first continuous leg, any extra
 * continuous legs, and an end leg. OnCreate loads or builds the record and its
 * TravelExpenseVerification, then fills one vertical root layout; extra legs are inserted just
 * above the add button using a running child index. Date, destination, checkbox, description,
 * report and accommodation handlers edit the model in place and call SetDirty, which rebuilds the
 * options menu. Legs, deductions and accommodations the user removes are held in side lists until
 * Save merges them, persists the record through CoreFacade or Helpers, and finishes with a result
 * intent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Android.Text;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.SAL;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using System.Collections;
using Android.Support.V4.App;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Runs in sensor-driven portrait only and is never a launcher entry. The listener interfaces
	/// send custom field touches, list item clicks and the date checkboxes' clicks back to this
	/// activity; IJintScriptCallback lets custom field scripts call back into it.
	/// </summary>
	[Activity(
		Label = "",
		Theme = "@style/SparaKvittot.Theme7.Back",
		MainLauncher = false,
		Icon = "@drawable/icon",
		ScreenOrientation = ScreenOrientation.SensorPortrait
	)]
	public class SubsistenceAllowanceInternationalActivity : BaseAppcompatActivity, IJintScriptCallback, View.IOnTouchListener, AdapterView.IOnItemClickListener, View.IOnClickListener
	{
		/// <summary>
		/// Derives from Java.Lang.Object so it can be stored in an Android View.Tag. A date
		/// checkbox's tag fills every property; a destination field's tag sets only Specification.
		/// </summary>
		public class TravelSpecificationHolder : Java.Lang.Object
		{
			public TravelSpecification Specification { get; set; }
			public DateTimePickerFloatEdit eDate { get; set; }
			/// <summary>
			/// 1 means Date1 and 2 means Date2, as passed by AddDateTime and read back in OnClick.
			/// </summary>
			public int WhichDate { get; set; }
			/// <summary>
			/// Label that OnClick puts back on the checkbox when it is unchecked.
			/// </summary>
			public string checkBoxText { get; set; }
		}

		/// <summary>
		/// Each date picker carries one of these as its callback argument, so HandlePreSetDate and
		/// HandleDateChange know which leg and which of its two dates changed.
		/// </summary>
		public class DateTimeChangeArgs
		{
			public enum WHICH_DATE
			{
				DATE1,
				DATE2
			}

			public WHICH_DATE WhichDate { get; set; }
			public TravelSpecification Specification { get; set; }
		}


		protected int _currentlySelectedActivityIndex = -1;
		/// <summary>
		/// Read from the intent on first creation or from saved state after recreation; it also
		/// stamps new records and scopes new expense reports.
		/// </summary>
		protected string _organizationId = "";

		protected SynchronizedHelper _syncHelper;

		/// <summary>
		/// Changed only through SetDirty so that the menu's save icon follows it.
		/// </summary>
		protected bool _isDirty = false;
		/// <summary>
		/// From the intent; when true the toggle and delete menu items are hidden and the
		/// description stays disabled for the screen's lifetime.
		/// </summary>
		protected bool _stayReadonly = false;
		/// <summary>
		/// Toggled by the menu item and by PostSave; date pickers, destination fields and the add
		/// button follow it.
		/// </summary>
		protected bool _readonly = false;
		/// <summary>
		/// True when no record id was passed. Save then adds the record instead of updating it, and
		/// the sync handlers skip reloading.
		/// </summary>
		protected bool _newAllowance = false;
		/// <summary>
		/// Set after a successful save so that OnBackPressed reports Ok with a changed flag.
		/// </summary>
		protected bool _hasChanged = false;
		/// <summary>
		/// Set only at the end of OnCreate, so text and date events fired while the screen is being
		/// built do not change the model or mark it dirty.
		/// </summary>
		protected bool _isInitialized = false;
		/// <summary>
		/// When true, the expense report field never gets its click handler, so the report link
		/// cannot be changed here.
		/// </summary>
		protected bool _disableExpenseReportChange = false;

		/// <summary>
		/// A report created in HandleActivityChange is only held in _report; Save adds it to
		/// CoreFacade when this flag is set.
		/// </summary>
		protected bool _newReportWasCreated = false;

		// MODEL
		protected TravelExpenseVerification _travelExpense;
		/// <summary>
		/// Its TravelExpenseVerification becomes _travelExpense, the model every handler edits.
		/// </summary>
		protected ExpenseRecord _record;

		/// <summary>
		/// Begin is Specifications[0], middle is [1] and end is the last element. OnCreate refuses
		/// records with fewer than three specifications, so these three always exist.
		/// </summary>
		protected TravelSpecification _specBegin;
		protected TravelSpecification _specMiddle;
		protected TravelSpecification _specEnd;

		// Other stuff.
		protected IList<ExpenseReport> _ongoingExpenseReports = new List<ExpenseReport>();
		/// <summary>
		/// Loaded for the organization by InitializeHomeDestination and used to resolve each leg's
		/// country name.
		/// </summary>
		protected IList<Destination> _destinations;
		/// <summary>
		/// Country shown on the begin and end cards and given to new begin and end specifications.
		/// </summary>
		protected Destination _homeDestination;
		/// <summary>
		/// Comes from application state, or from the record's report id, or is created in
		/// HandleActivityChange.
		/// </summary>
		protected ExpenseReport _report;
		protected string _description;
		protected string _recordId = "";

		/// <summary>
		/// The record's category. Its AllowanceSettings supply the date labels, date visibility
		/// types, deduction rules and the validity check in Save.
		/// </summary>
		protected ExpenseCategory _category;
		protected List<AccommodationType> _accommodationTypes;
		/// <summary>
		/// True only when the settings list at least one accommodation type; it decides whether the
		/// accommodation field is shown and clickable.
		/// </summary>
		protected bool _hasAccommodationTypes = false;


		/// <summary>
		/// Extra continuous legs between _specMiddle and _specEnd, in screen order. Save reinserts
		/// them into Specifications starting at index 2.
		/// </summary>
		protected List<TravelSpecification> _specsContinue = new List<TravelSpecification>();
		/// <summary>
		/// Removed legs that already have an Id. They are flagged Delete and appended after the end
		/// leg in Save.
		/// </summary>
		protected List<TravelSpecification> _specsToDelete = new List<TravelSpecification>();
		/// <summary>
		/// Deductions and accommodations with an Id that were dropped after a start or end date
		/// change, kept with Delete set so Save can send them back.
		/// </summary>
		protected List<TravelDeduction> _deductionsToMarkDeleted = new List<TravelDeduction>();
		protected List<TravelAccomodation> _accommodationsMarkDeleted = new List<TravelAccomodation>();

		/// <summary>
		/// Offered to every picker through GetDefaultDate and updated by each date change, so a new
		/// picker opens near the last chosen date.
		/// </summary>
		protected DateTime _previouslySelectedDate = DateTime.Now;

		// UI
		protected IMenu _menu;
		/// <summary>
		/// All generated content goes here, and the index fields below count positions inside it.
		/// </summary>
		protected LinearLayout _root;
		protected Button _btnAddDeduction;
		protected TextInputLayout _tlActivity;
		protected TextInputLayout _tlAccomodation;
		protected FloatingActionButton _btnAddTravelDestination;
		/// <summary>
		/// Holds the floating add button; it is hidden while read-only, so no legs can be added
		/// then.
		/// </summary>
		protected RelativeLayout _btnAddTravelSpecification;
		/// <summary>
		/// Handed to CustomFieldHelper when controls are created and again in PropertyChanged and
		/// PropertyStatusChanged, so script updates find their controls.
		/// </summary>
		private readonly Hashtable _customViews = new Hashtable();
		protected TextInputLayout _tlDescription;
		/// <summary>
		/// Child index of the last view appended to _root. It starts at -1, so the first AddView
		/// returns 0, and it is also advanced once per custom field definition before CreateControl
		/// receives _root.
		/// </summary>
		protected int _lastInsertedViewIndex = -1;
		/// <summary>
		/// Shown only while custom field validation runs in Save; it cannot be cancelled, so Save
		/// dismisses it on both outcomes.
		/// </summary>
		private ProgressDialog _progressDlg;

		/// <summary>
		/// Every picker that was actually added to a card; EnableDisableUI sets their Readonly from
		/// _readonly.
		/// </summary>
		protected List<DateTimePickerFloatEdit> _dateTimePickerList = new List<DateTimePickerFloatEdit>();
		/// <summary>
		/// Destination fields of continuous legs, enabled or disabled together by EnableDisableUI.
		/// </summary>
		protected List<TextInputLayout> _destinationList = new List<TextInputLayout>();
		/// <summary>
		/// Child index of the add-button container in _root. New legs are inserted at this index,
		/// which pushes the button down; removing a leg moves it back up.
		/// </summary>
		protected int _buttonAddTravelDestinationIndex = -1;

		/// <summary>
		/// Builds the model first and the UI second. For an existing record the method returns to
		/// Android at the await, and the layout is set only after the record arrives. Each early
		/// exit finishes the activity before any view exists, which is why OnDestroy checks its
		/// fields for null.
		/// </summary>
		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// An unauthentication event has already happened, so the screen closes before anything
			// is wired up.
			if (Application.TheApplication.GotUnAuthenticationEvent)
			{
				Finish();
				return;
			}
			// Removed again in OnDestroy.
			Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

			_progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
			_progressDlg.Indeterminate = true;
			_progressDlg.SetCancelable(false);
			_progressDlg.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));

			// Routes synchronization events to the two handlers that reload the record from
			// CoreFacade.
			this._syncHelper = new SynchronizedHelper
			{
				ExpensesUpdateHandler = this.HandleExpensesUpdated,
				ExpensesUploadHandler = this.HandleExpensesUploaded
			};

			// Pushes a Jint engine when an expense report transaction is open; OnDestroy pops it
			// under the same condition.
			if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
			{
				CoreFacade.Instance.PushJintEngine();
			}
			// Registers this activity as the script callback for the expense record container, so
			// custom field scripts reach PropertyChanged and the other interface methods at the
			// end of this class.
			CoreFacade.Instance.SetJintCallback(this);
			CoreFacade.Instance.SetContainer(CustomFieldContainerType.EXPENSE_RECORD);
			this._report = Application.TheApplication.ExpenseReport;

			CoreFacade.Instance.Synchronized += this._syncHelper.Handler;

			this.SupportActionBar.SetHomeButtonEnabled(true);
			this.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			this.SupportActionBar.Title = Utilities.GetStringByBookingCountry("SUBSISTENCE_ALLOWANCE_INTERNATIONAL");

			// The intent carries the organization id on first creation; after recreation it is
			// read from the saved bundle, with "" as the fallback.
			if (savedInstanceState == null)
				this._organizationId = Intent.GetStringExtra("param_organization_id");
			else
				this._organizationId = savedInstanceState.GetString("param_organization_id", "");

			this._organization = CoreFacade.Instance.GetOrganization(_organizationId);

			if (this._organization != null)
			{
				// Offered in the report chooser. Reports flagged IsFtg and reports with rejected
				// records are left out.
				this._ongoingExpenseReports = CoreFacade.Instance.GetOngoingExpenseReports(this._organization.Id).Where(r => !r.IsFtg && !r.HasRejectedExpenseRecords).ToList();
				// Reapplies the back theme when the organization's accent color differs from the
				// app's primary document color, or on SDK versions below 21.
				if (!string.IsNullOrEmpty(_organization.AccentColor) && (Resources.GetString(Resource.Color.Primary_Document).Substring(3) != _organization.AccentColor.Substring(1) || (int)Android.OS.Build.VERSION.SdkInt < 21))
					SetTheme(Resource.Style.SparaKvittot_Theme7_Back);
			}
			_disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);

			this._stayReadonly = Intent.GetBooleanExtra("param_stay_readonly", false);
			string categoryId = Intent.GetStringExtra("param_category_id");
			this._recordId = Intent.GetStringExtra("param_expense_record_id");
			// No record id means a new allowance.
			if (string.IsNullOrEmpty(this._recordId))
			{
				// NEW RECORD
				this._newAllowance = true;
				this._record = new ExpenseRecord();
				this._record.CategoryId = categoryId;
				this._record.OrganizationId = this._organizationId;

				// Must run after CategoryId is set, because it reads the category from the record.
				// It must also run before the specifications are created, because the begin and
				// end legs take _homeDestination.Id.
				if (!InitializeHomeDestination())
					return;

				// Arguments are begin, continuous, end, home country: begin and end get the home
				// country, while the middle leg starts with an empty country.
				this._specBegin = InitializeNewSpecification(true, false, false, true);
				this._specMiddle = InitializeNewSpecification(false, true, false, false);
				this._specEnd = InitializeNewSpecification(false, false, true, true);

				// After this call the record's TravelExpenseVerification is read as the model; the
				// three specifications are added to it below.
				CoreFacade.Instance.PrepareSubsistenceAllowaceVerification(this._record, this._organizationId, categoryId);
				this._travelExpense = this._record.TravelExpenseVerification;

				// Additional setup
				this._record.Id = System.Guid.NewGuid().ToString("N");
				this._record.DateCreated = Utilities.ToUTC(DateTime.Now);
				if (this._report != null)
				{
					this._record.ExpenseReportId = this._report.Id;
				}
				// Fresh lists replace whatever the verification held, so Specifications is exactly
				// begin, middle, end.
				this._travelExpense.Deductions = new List<TravelDeduction>();
				this._travelExpense.Accomodations = new List<TravelAccomodation>();
				this._travelExpense.Specifications = new List<TravelSpecification>();
				this._travelExpense.Specifications.Add(_specBegin);
				this._travelExpense.Specifications.Add(_specMiddle);
				this._travelExpense.Specifications.Add(_specEnd);
			}
			else
			{
				// EXIXTING
				ExpenseRecord loadedRecord = await Helpers.GetExpenseRecordAsync(this.SupportFragmentManager, this, this._recordId);
				// A null record from the fetch means loading failed, so the screen closes with
				// Canceled.
				if (loadedRecord == null)
				{
					SetResult(Result.Canceled);
					Finish();
					return;
				}
				// Reads the record back from CoreFacade; that instance is the one edited from here
				// on.
				this._record = CoreFacade.Instance.GetExpenseRecord(this._recordId);
				CoreFacade.Instance.PrepareSubsistenceAllowaceVerification(this._record, null, null);

				if (this._report == null && !string.IsNullOrEmpty(this._record.ExpenseReportId))
				{
					this._report = CoreFacade.Instance.GetExpenseReport(this._record.ExpenseReportId);
				}

				this._travelExpense = this._record.TravelExpenseVerification;

				// With fewer than three specifications the record cannot be split into begin,
				// middle and end legs, so it is rejected.
				if (_travelExpense.Specifications == null || _travelExpense.Specifications.Count < 3)
				{
					Toast.MakeText(this, Utilities.GetStringByBookingCountry("INVALID_SUBSISTENCE_ALLOWANCE_FOREIGN"), ToastLength.Short).Show();
					SetResult(Result.Canceled);
					Finish();
					return;
				}

				// Needs _record, so it runs only after the record is loaded.
				if (!InitializeHomeDestination())
					return;

				this._description = _travelExpense.Description;

				// Null lists become empty so that later Count, AddRange and RemoveAt calls work.
				if (_travelExpense.Deductions == null)
				{
					_travelExpense.Deductions = new List<TravelDeduction>();
				}
				if (_travelExpense.Accomodations == null)
				{
					_travelExpense.Accomodations = new List<TravelAccomodation>();
				}


				// Example with five specifications: [0] is begin, [1] is middle, [2] and [3] go to
				// _specsContinue, and [4] is end.
				this._specBegin = _travelExpense.Specifications[0];
				this._specMiddle = _travelExpense.Specifications[1];
				this._specEnd = _travelExpense.Specifications[_travelExpense.Specifications.Count - 1];
				for (int i = 2; i < _travelExpense.Specifications.Count - 1; i++)
				{
					_specsContinue.Add(_travelExpense.Specifications[i]);
				}
			}

			// UI order in _root: local-time note, report field, accommodation field, description,
			// custom fields, begin card, middle card, extra legs, add button, end card, deduction
			// button.
			SetContentView(Resource.Layout.SubsistenceAllowanceInternational);

			this._root = FindViewById<LinearLayout>(Resource.Id.subsistenceAllowanceInternationalBodyView);

			TextView txtTimeInLocalTimeMessage = new TextView(this);
			txtTimeInLocalTimeMessage.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.BoldItalic);
			txtTimeInLocalTimeMessage.Text = StringResourceAccessor.GetString("ALL_TIME_GIVEN_IN_LOCAL_TIME_MESSAGE");
			txtTimeInLocalTimeMessage.Gravity = GravityFlags.CenterHorizontal;
			LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			layoutParams.SetMargins(0, (int)ScreenMetrics.DpToPixels(5f, this), 0, 0);
			txtTimeInLocalTimeMessage.LayoutParameters = layoutParams;
			AddView(txtTimeInLocalTimeMessage);

			// The report field is display-only with no keyboard input; its chooser opens through
			// the click handler that EnableDisableUI attaches. It is shown only when an
			// organization was found.
			var activityInputView = LayoutInflater.Inflate(Resource.Layout.FloatEdit, null);
			var activityInputViewParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			activityInputView.LayoutParameters = activityInputViewParams;
			_tlActivity = activityInputView.FindViewById<TextInputLayout>(Resource.Id.floatEditBox);
			_tlActivity.Hint = StringResourceAccessor.GetString("EXPENSE_REPORT");
			_tlActivity.EditText.Focusable = false;
			_tlActivity.EditText.InputType = InputTypes.Null;
			if (_report != null)
				_tlActivity.EditText.Text = this._report.Name;
			if (this._organization != null)
				AddView(activityInputView);

			var accomodationView = LayoutInflater.Inflate(Resource.Layout.FloatEdit, null);
			var accomodationViewParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			accomodationView.LayoutParameters = accomodationViewParams;
			_tlAccomodation = accomodationView.FindViewById<TextInputLayout>(Resource.Id.floatEditBox);
			_tlAccomodation.Hint = StringResourceAccessor.GetString("ACCOMMODATION");
			_tlAccomodation.EditText.Focusable = false;
			_tlAccomodation.EditText.InputType = InputTypes.Null;
			// The displayed name comes from a resource key built from the stored type; the field
			// is shown only when the category has accommodation types.
			if (_travelExpense.AccommodationType != null)
				_tlAccomodation.EditText.Text = StringResourceAccessor.GetString($"ACCOMMODATION_TYPE_{_travelExpense.AccommodationType}");
			if (_hasAccommodationTypes)
				AddView(accomodationView);

			var descriptionView = LayoutInflater.Inflate(Resource.Layout.FloatEdit, null);
			var descriptionViewParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			descriptionView.LayoutParameters = descriptionViewParams;
			_tlDescription = descriptionView.FindViewById<TextInputLayout>(Resource.Id.floatEditBox);
			_tlDescription.Hint = StringResourceAccessor.GetString("DESCRIPTION");
			_tlDescription.EditText.Text = this._travelExpense.Description;
			// The text is assigned on the line above before subscribing, so the initial value does
			// not reach HandleDescriptionChange.
			_tlDescription.EditText.AfterTextChanged += HandleDescriptionChange;
			_tlDescription.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
			Helpers.SetupBranding(_tlDescription, this._organization, this);
			AddView(descriptionView);

			// Create custom fields section of view.
			foreach (CustomFieldDefinition cfm in CoreFacade.Instance.GetCustomFieldDefinitions())
			{
				++this._lastInsertedViewIndex;
				// Both callbacks write the edited value into CoreFacade and mark the screen dirty;
				// they return 1.
				CustomFieldHelper.CreateControl(cfm, this, this._customViews, this._root, this._organization, this, (CustomFieldDefinition defValue, string value) =>
				{
					CoreFacade.Instance.SetValue(defValue, value);
					this.SetDirty(true);
					return 1;
				}, (CustomFieldDefinition defListValue, CustomFieldValueTag cfvt) =>
				{
					CoreFacade.Instance.SetListValue(defListValue, cfvt);
					this.SetDirty(true);
					return 1;
				}, _record);
			}

			// Created here so the card factories can run, but appended last, below the end card.
			_btnAddDeduction = new Button(this);
			_btnAddDeduction.Text = StringResourceAccessor.GetString("FOOD_AND_ACCOMMODATION");
			_btnAddDeduction.Click += HandleButtonDeductions;

			AddView(CreateSpecificationView(_specBegin, _homeDestination));
			// FirstOrDefault gives null when the middle leg's country id is empty or unknown, and
			// the card then shows an empty destination.
			Destination country = _destinations.FirstOrDefault(c => c.Id == _specMiddle.CountryId);
			AddView(CreateSpecificationView(_specMiddle, country));
			// Draws the extra legs already loaded into _specsContinue. For a new record there are
			// exactly three specifications, so this loop does nothing.
			for (int i = 2; i < _travelExpense.Specifications.Count - 1; i++)
			{
				country = _destinations.FirstOrDefault(c => c.Id == _travelExpense.Specifications[i].CountryId);
				AddView(CreateSpecificationView(_travelExpense.Specifications[i], country));
			}

			this._btnAddTravelSpecification = new RelativeLayout(this);
			this._btnAddTravelDestination = new FloatingActionButton(this);
			this._btnAddTravelDestination.Size = 1;

			_btnAddTravelDestination.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.plus, 0, 0));
			if (_organization != null)
			{
				Helpers.SetupBranding(_btnAddTravelDestination, _organization);
			}
			// Any exception from setting CustomSize is swallowed, and the button keeps the size
			// set above.
			try
			{
				this._btnAddTravelDestination.CustomSize = (int)ScreenMetrics.DpToPixels(35f, this);
			}
			catch (Exception) { }
			// Elevation and TranslationZ exist only from SDK 21.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
			{
				_btnAddTravelDestination.Elevation = 10;
				_btnAddTravelDestination.TranslationZ = 12;
			}
			_btnAddTravelDestination.Click += HandleAddTravelDestination;
			RelativeLayout.LayoutParams rl = new RelativeLayout.LayoutParams((int)ScreenMetrics.DpToPixels(35, this), (int)ScreenMetrics.DpToPixels(35, this));
			rl.AddRule(LayoutRules.AlignParentRight);
			rl.SetMargins(0, 0, (int)ScreenMetrics.DpToPixels(10f, this), (int)ScreenMetrics.DpToPixels(5f, this));

			_btnAddTravelSpecification.AddView(_btnAddTravelDestination, rl);

			// Remembers the button container's index so AddContinuesView can insert new legs
			// directly above it.
			this._buttonAddTravelDestinationIndex = AddView(this._btnAddTravelSpecification);

			AddView(CreateSpecificationView(_specEnd, _homeDestination));

			AddView(_btnAddDeduction);

			// _readonly starts false, so the screen opens editable unless _stayReadonly is set.
			// _isInitialized is set last so setup events are ignored.
			EnableDisableUI();
			this._isInitialized = true;
		}

		/// <summary>
		/// Makes the cancel button, when there is one, behave like the back key, including the
		/// unsaved-changes prompt.
		/// </summary>
		private void AddOnClickToCancelButton()
		{
			if (_cancelButton != null)
			{
				_cancelButton.Click += (object o, EventArgs e) =>
				{
					OnBackPressed();
				};
			}
		}

		/// <summary>
		/// Saving is ignored while read-only. When there are edits but no deductions, the user must
		/// confirm before Save runs.
		/// </summary>
		private void AddOnClickToSaveButton()
		{
			if (_saveButton != null)
			{
				_saveButton.Click += (object o, EventArgs e) =>
				{
					if (!_readonly)
					{
						if (_isDirty && _travelExpense.Deductions.Count == 0)
						{
							new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("UNCHECKED_DEDUCTIONS") + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
							{
								if (result.Result == DialogHelper.DialogResult.OK)
								{
									Save();
								}
							}
							);
						}
						else
						{
							Save();
						}
					}
				};
			}
		}

		/// <summary>
		/// When _deleteButton exists, asks for confirmation. On OK the record is marked DELETED and
		/// sent through UpdateExpenseRecordAsync; a null result closes with Canceled, otherwise
		/// with Ok and the changed flag.
		/// </summary>
		private void AddOnClickToDeleteButton()
		{
			if (_deleteButton != null)
			{
				new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"), async result =>
				{
					if (result.Result == DialogHelper.DialogResult.OK)
					{
						this._record.Status = StatusType.DELETED;
						ExpenseRecord updatedRecord = await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record);

						// null värde från await betyder att någonting gick fel.
						if (updatedRecord == null)
						{
							SetResult(Result.Canceled);
							Finish();
						}
						else
						{
							var data = new Intent();
							data.PutExtra("param_expenserecord_changed", true);
							SetResult(Result.Ok, data);
							Finish();
						}
					}
				}
				);
			}
		}

		/// <summary>
		/// Loads the organization's destinations and picks the home destination, using the
		/// category's HomeDestinationId when it has one. Returns false after finishing the activity
		/// when no home destination is found, and callers must return at once. Requires
		/// _organization and _record.CategoryId to be set.
		/// </summary>
		private bool InitializeHomeDestination()
		{
			this._destinations = CoreFacade.Instance.GetDestinations(_organization.Id);

			// Initializare homeDestination. Utgå från svenska som default. Byts vid ny category.
			this._homeDestination = this._destinations.FirstOrDefault(c => c.Isocode == "SWE");

			// The category is kept for labels, visibility types, deductions and validation
			// elsewhere.
			this._category = _record.GetExpenseCategory();
			if (_category.HomeDestinationId != null)
			{
				this._homeDestination = this._destinations.FirstOrDefault(c => c.Id == _category.HomeDestinationId);
			}
			if (this._homeDestination == null)
			{
				SetResult(Result.Canceled);
				Finish();
				return false;
			}
			// Accommodation types are taken only from a category whose allowance settings list at
			// least one.
			if (_category != null && _category.AllowanceSettings != null)
			{
				this._hasAccommodationTypes = _category.AllowanceSettings.AccommodationTypes != null && _category.AllowanceSettings.AccommodationTypes.Count > 0;
				if (_hasAccommodationTypes)
				{
					_accommodationTypes = _category.AllowanceSettings.AccommodationTypes;
				}
			}
			return true;
		}

		/// <summary>
		/// Appends at the end of _root and returns the new index. Example: after the note and three
		/// field views, the next call returns 3.
		/// </summary>
		private int AddView(View view)
		{
			_root.AddView(view);
			return ++_lastInsertedViewIndex;
		}

		/// <summary>
		/// Inserts at the button's current index and then increments it. Example: button at 9, the
		/// new leg goes to 9, and the button and the returned value become 10.
		/// </summary>
		private int AddContinuesView(View view)
		{
			_root.AddView(view, _buttonAddTravelDestinationIndex++);
			return _buttonAddTravelDestinationIndex;
		}

		private void HandleUnauthorizedAccess(object sender, System.EventArgs e)
		{
			Finish();
		}

		/// <summary>
		/// Undoes each subscription made in OnCreate. The null checks cover activities that
		/// finished before those objects were created.
		/// </summary>
		protected override void OnDestroy()
		{
			if (this._syncHelper != null && CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
			{
				CoreFacade.Instance.PopJintEngine();
			}
			CoreFacade.Instance.SetJintCallback(null);
			if (this._syncHelper != null)
			{
				CoreFacade.Instance.Synchronized -= this._syncHelper.Handler;
			}

			if (_tlDescription != null)
			{
				if (_tlDescription.EditText != null)
				{
					_tlDescription.EditText.AfterTextChanged -= HandleDescriptionChange;
				}
			}
			if (_btnAddTravelDestination != null)
			{
				_btnAddTravelDestination.Click -= HandleAddTravelDestination;
				_btnAddDeduction.Click -= HandleButtonDeductions;
			}
			Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;
			base.OnDestroy();
		}

		/// <summary>
		/// Only the deduction screen's result is handled. It leaves its edited lists in application
		/// state, and they replace the model's lists and mark the screen dirty. Non-Ok results go
		/// to the base class.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			if (resultCode == Result.Ok)
			{
				if (requestCode == Application.Constants.REQUEST_SHOW_TRAVEL_DEDUCTIONS)
				{
					this._travelExpense.Deductions = Application.TheApplication.TravelDedutions;
					this._travelExpense.Accomodations = Application.TheApplication.TravelAccommodations;
					SetDirty(true);
				}
			}
			else
			{
				base.OnActivityResult(requestCode, resultCode, data);
			}
		}

		/// <summary>
		/// Rerun whenever SetDirty calls InvalidateOptionsMenu. In read-only mode the toggle shows
		/// a pen and "EDIT"; in edit mode it shows a save icon and is visible only while there are
		/// unsaved edits. Both items are hidden when _stayReadonly is set.
		/// </summary>
		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			this._menu = menu;
			var inflater = new MenuInflater(this);
			inflater.Inflate(Resource.Menu.SubsistenceAllowanceMenu, menu);

			IMenuItem item = this._menu.FindItem(Resource.Id.itemToggleReadonly);

			if (this._stayReadonly)
			{
				item.SetVisible(false);
			}
			else
			{
				if (_readonly)
				{
					item.SetIcon(Resource.Drawable.pen);
					item.SetTitle(StringResourceAccessor.GetString("EDIT"));
				}
				else
				{
					item.SetIcon(Resource.Drawable.save);
					item.SetTitle(StringResourceAccessor.GetString("SAVE"));
					item.SetVisible(this._isDirty);
				}
			}

			item = _menu.FindItem(Resource.Id.itemDelete);

			if (this._stayReadonly)
			{
				item.SetVisible(false);
			}
			else
			{
				item.SetTitle(StringResourceAccessor.GetString("DELETE"));
			}

			return base.OnCreateOptionsMenu(menu);
		}

		/// <summary>
		/// Home acts as back. The toggle either switches a read-only screen to editing or saves the
		/// edits. Delete asks for confirmation first.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					{
						OnBackPressed();
						return true;
					}
				case Resource.Id.itemToggleReadonly:
					{
						IMenuItem itemToggleReadonly = this._menu.FindItem(Resource.Id.itemToggleReadonly);

						if (_readonly)
						{
							// Always sets false here, because this branch runs only while
							// read-only.
							this._readonly = !_readonly;
							itemToggleReadonly.SetIcon(Resource.Drawable.save);
							EnableDisableUI();
						}
						else
						{
							// Same rule as the save button: edits without any deductions need
							// confirmation before saving.
							if (_isDirty && _travelExpense.Deductions.Count == 0)
							{
								new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("UNCHECKED_DEDUCTIONS") + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
								{
									if (result.Result == DialogHelper.DialogResult.OK)
									{
										Save();
									}
								}
								);
							}
							else
							{
								Save();
							}
						}

						return true;
					}
				case Resource.Id.itemDelete:
					{
						new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"), async result =>
						{
							if (result.Result == DialogHelper.DialogResult.OK)
							{
								this._record.Status = StatusType.DELETED;
								ExpenseRecord updatedRecord = await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record);

								// null värde från await betyder att någonting gick fel.
								if (updatedRecord == null)
								{
									SetResult(Result.Canceled);
									Finish();
								}
								else
								{
									var data = new Intent();
									data.PutExtra("param_expenserecord_changed", true);
									SetResult(Result.Ok, data);
									Finish();
								}
							}
						}
						);
						// Falls through to the base handler after the confirmation dialog has been
						// started.
						break;
					}
			}
			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// With unsaved edits a confirmation dialog decides whether to discard them, and the method
		/// returns early, so base.OnBackPressed is not called while the dialog is open. Without
		/// edits it finishes with Ok and the allowance-changed flag if a save happened earlier,
		/// otherwise with Canceled.
		/// </summary>
		public override void OnBackPressed()
		{
			Helpers.HideSoftKeyboard(this);

			if (this._isDirty)
			{
				new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
				{
					if (result.Result == DialogHelper.DialogResult.OK)
					{
						SetResult(Result.Canceled);
						Finish();
					}
				}
				);
				return;
			}
			else
			{
				if (this._hasChanged)
				{
					var data = new Intent();
					data.PutExtra("param_subsistence_allowance_changed", true);
					SetResult(Result.Ok, data);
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
		/// Steps in order: last-update check, custom field validation, the no-edits path, allowance
		/// validation, merging staged deletions, turning placeholder dates into null, rebuilding
		/// the specification order, persisting, and finishing with a result. An early return leaves
		/// the model and the staged lists untouched.
		/// </summary>
		private async void Save()
		{
			bool check = await Helpers.CheckExpenseLastUpdate(SupportFragmentManager, this, _recordId);
			if (!check)
				return;

			_progressDlg.Show();
			bool checkAllowedToSave = await this.CheckCustomFields();
			if (!checkAllowedToSave)
			{
				_progressDlg.Dismiss();
				return;
			}
			_progressDlg.Dismiss();

			// Nothing changed: a new allowance only shows a snackbar, while an existing one
			// switches back to read-only through PostSave.
			if (!this._isDirty)
			{
				if (_newAllowance)
				{
					new Helpers.SKSnackBar(_root, StringResourceAccessor.GetString("NO_CHANGES_TO_SAVE"), "", Helpers.SKSnackBar.Length.SHORT);
				}
				else
				{
					PostSave();
				}
				return;
			}

			// From here the edits are checked against the category's allowance settings; an
			// invalid timeframe shows a snackbar that stays until closed and stops before anything
			// is merged.
			Helpers.HideSoftKeyboard(this);

			// validate timeframe and if no_spec is selected...
			if (!_travelExpense.AllowanceValid(_category.AllowanceSettings))
			{
				new Helpers.SKSnackBar(_root, StringResourceAccessor.GetString("ALLOWANCE_INVALID_DATES_SPECIFIED"), StringResourceAccessor.GetString("CLOSE"), Helpers.SKSnackBar.Length.INDEFINITE);
				return;
			}

			// Allt har validerats, Spara ändringarna.
			this._travelExpense.Deductions.AddRange(_deductionsToMarkDeleted);
			// Deductions and accommodations staged with Delete set go back into the lists so they
			// are persisted as deletions.
			this._travelExpense.Accomodations.AddRange(_accommodationsMarkDeleted);

			// DateTime.MinValue is the "not set" placeholder from InitializeNewSpecification;
			// begin and end dates still holding it are stored as null.
			int insertIndex = 2;
			if (_specBegin.Date1 == DateTime.MinValue)
				_specBegin.Date1 = null;
			if (_specBegin.Date2 == DateTime.MinValue)
				_specBegin.Date2 = null;
			if (_specEnd.Date1 == DateTime.MinValue)
				_specEnd.Date1 = null;
			if (_specEnd.Date2 == DateTime.MinValue)
				_specEnd.Date2 = null;

			// Takes out extra and deleted legs, then reinserts the extras from index 2 in screen
			// order. Example: [B, M, X, E] with _specsContinue [X, Y] becomes [B, M, E], then [B,
			// M, X, Y, E].
			_travelExpense.Specifications.RemoveAll(s => _specsContinue.Contains(s) || _specsToDelete.Contains(s));
			foreach (TravelSpecification spec in this._specsContinue)
			{
				_travelExpense.Specifications.Insert(insertIndex++, spec);
				if (spec.Date1 == DateTime.MinValue)
					spec.Date1 = null;
				if (spec.Date2 == DateTime.MinValue)
					spec.Date2 = null;
			}

			// Batch delete
			this._travelExpense.Specifications.AddRange(_specsToDelete);

			// Deleted legs were appended after the end leg just above; the staged lists are
			// emptied once merged.
			_specsToDelete.Clear();
			_deductionsToMarkDeleted.Clear();
			_accommodationsMarkDeleted.Clear();


			// Handle expense report and expense record
			if (this._report != null && _newReportWasCreated)
			{
				// A report created in the chooser is added to CoreFacade only now, and the record
				// is linked to it and flagged changed.
				this._record.ExpenseReportId = this._report.Id;
				this._record.IsChanged = true;
				CoreFacade.Instance.AddExpenseReport(this._report, true);
			}
			// A new record is added locally; an existing one goes through
			// UpdateExpenseRecordAsync, where a null result means failure and closes the screen
			// with Canceled.
			if (_newAllowance)
			{
				CoreFacade.Instance.AddExpenseRecord(this._record, true, true);
			}
			else
			{
				ExpenseRecord updatedRecord = await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record);

				// null värde från await betyder att någonting gick fel.
				if (updatedRecord == null)
				{
					SetResult(Result.Canceled);
					Finish();
					return;
				}
			}

			// Clears the flags so that a later back press reports a saved change and not unsaved
			// edits.
			_newReportWasCreated = false;
			this.SetDirty(false);
			this._hasChanged = true;
			this._newAllowance = false;

			// The caller learns both that the record changed and that the allowance changed.
			var data = new Intent();
			data.PutExtra("param_expenserecord_changed", true);
			data.PutExtra("param_subsistence_allowance_changed", true);
			SetResult(Result.Ok, data);
			Finish();

			// Runs after Finish has been requested; it only switches the menu icon and the
			// read-only state.
			PostSave();
		}

		/// <summary>
		/// Flips _readonly and refreshes the inputs. It needs _menu, which exists only after
		/// OnCreateOptionsMenu has run.
		/// </summary>
		private void PostSave()
		{
			_menu.FindItem(Resource.Id.itemToggleReadonly).SetIcon(Resource.Drawable.pen);
			_readonly = !_readonly;
			EnableDisableUI();
		}

		/// <summary>
		/// The description is editable and the report and accommodation choosers are clickable only
		/// when neither read-only flag is set. Pickers, destination fields and the add button
		/// follow _readonly alone. Handlers are added in the editable branch and removed in the
		/// read-only branch.
		/// </summary>
		private void EnableDisableUI()
		{
			if (this._menu != null)
			{
				IMenuItem itemDelete = this._menu.FindItem(Resource.Id.itemDelete);
			}

			if (!_stayReadonly && !_readonly)
			{
				this._tlDescription.EditText.FocusableInTouchMode = true;
				this._tlDescription.EditText.Focusable = true;
				this._tlDescription.EditText.Enabled = true;
				if (_disableExpenseReportChange == false)
				{
					this._tlActivity.EditText.Click += HandleActivityChange;
				}
				if (_hasAccommodationTypes)
				{
					this._tlAccomodation.EditText.Click += HandleAccomodationChange;
				}
			}
			else
			{
				this._tlDescription.EditText.FocusableInTouchMode = false;
				this._tlDescription.EditText.Focusable = false;
				this._tlDescription.EditText.Enabled = false;
				if (_disableExpenseReportChange == false)
				{
					this._tlActivity.EditText.Click -= HandleActivityChange;
				}
				if (_hasAccommodationTypes)
				{
					this._tlAccomodation.EditText.Click -= HandleAccomodationChange;
				}
				this._tlActivity.EditText.SetTextColor(Android.Graphics.Color.Blue);
			}

			foreach (DateTimePickerFloatEdit et in _dateTimePickerList)
			{
				et.Readonly = _readonly;
			}
			foreach (TextInputLayout et in _destinationList)
			{
				if (_readonly)
				{
					et.EditText.Enabled = false;
				}
				else
				{
					et.EditText.Enabled = true;
				}
			}
			this._btnAddTravelSpecification.Visibility = _readonly ? ViewStates.Gone : ViewStates.Visible;

		}

		/// <summary>
		/// MinValue marks a date as not yet chosen. Only home-country legs get _homeDestination.Id,
		/// so calling it with isHomeCountry true needs _homeDestination set; others get an empty
		/// country id.
		/// </summary>
		private TravelSpecification InitializeNewSpecification(bool isBegin, bool isContinous, bool isEnd, bool isHomeCountry)
		{
			return new TravelSpecification() { Date1 = DateTime.MinValue, Date2 = DateTime.MinValue, IsTravelStart = isBegin, IsTravelEnd = isEnd, IsTravelContinuous = isContinous, CountryId = (isHomeCountry) ? _homeDestination.Id : "" };
		}

		// EVENTS
		private void HandleDescriptionChange(object sender, Android.Text.AfterTextChangedEventArgs e)
		{
			// Ignores the events fired while OnCreate is still building the screen.
			if (_isInitialized)
			{
				this._travelExpense.Description = e.Editable.ToString();
				this.SetDirty(true);
			}
		}

		/// <summary>
		/// New legs have no country and placeholder dates, so SpecificationIsDirty treats them as
		/// clean. They are added to _specsContinue and drawn just above the add button, which keeps
		/// list order and screen order the same.
		/// </summary>
		private void HandleAddTravelDestination(object sender, EventArgs EventArgs)
		{
			TravelSpecification spec = InitializeNewSpecification(false, true, false, false);
			this._specsContinue.Add(spec);
			View newView = CreateSpecificationView(spec, null);
			AddContinuesView(newView);
		}

		/// <summary>
		/// Option 0 removes the report link, option 1 creates a new report, and options 2 onward
		/// are the ongoing reports. Example: three ongoing reports with the record linked to the
		/// second (i = 1) gives five options with index 3 preselected; with no link, option 0 is
		/// preselected.
		/// </summary>
		private void HandleActivityChange(object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard(this);
			int currentReportIndex = -1;
			string[] options = new string[this._ongoingExpenseReports.Count + 2];
			options[0] = StringResourceAccessor.GetString("NO_ACTIVITY");
			options[1] = StringResourceAccessor.GetString("NEW_EXPENSE_REPORT");
			for (int i = 0; i < this._ongoingExpenseReports.Count; i++)
			{
				ExpenseReport report = this._ongoingExpenseReports[i];
				// A null entry is only logged, and its option slot stays null.
				if (report == null)
				{
					Utilities.WriteLine("WTF!!!");
				}
				else if (report.Id == this._record.ExpenseReportId)
				{
					currentReportIndex = i;
				}
				options[i + 2] = report.Name;
			}

			new DialogHelper(this.SupportFragmentManager, this).AskForOption(StringResourceAccessor.GetString("SELECT_ACTIVITY"), options, currentReportIndex != -1 ? (currentReportIndex + 2) : 0, result =>
			{

				if (result.Result == DialogHelper.DialogResult.OK)
				{

					// Unlinks the record and drops any report created earlier in this session.
					if (result.Selected == 0)
					{
						this._record.ExpenseReportId = null;
						this._tlActivity.EditText.Text = null;
						this.SetDirty(true);
						this._newReportWasCreated = false;
					}
					else if (result.Selected == 1)
					{
						// The default name is the prefix followed by the person's first and last
						// name; a missing name part becomes empty, which leaves extra spaces.
						string defaultName = $"{StringResourceAccessor.GetString("EXPENSE_REPORT_PREFIX")} {((CoreFacade.Instance.Person != null && !String.IsNullOrEmpty(CoreFacade.Instance.Person.FirstName)) ? CoreFacade.Instance.Person.FirstName : string.Empty)} {((CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.LastName)) ? CoreFacade.Instance.Person.LastName : string.Empty)}";

						new DialogHelper(SupportFragmentManager, this).EditValue(StringResourceAccessor.GetString("NEW_EXPENSE_REPORT"), defaultName, false, false, false, StringResourceAccessor.GetString("NAME"), resultName =>
						{
							if (resultName.Result == DialogHelper.DialogResult.OK)
							{
								// The new report is kept only in _report until Save adds it to
								// CoreFacade.
								this._report = CoreFacade.Instance.CreateExpenseReport(resultName.Value1, this._organizationId);
								this._tlActivity.EditText.Text = resultName.Value1;
								this._newReportWasCreated = true;
								this.SetDirty(true);
							}
						}
						);
					}
					else
					{
						// Choosing the report that is already linked changes nothing and does not
						// mark the screen dirty.
						if (currentReportIndex == -1 || result.Selected != currentReportIndex + 2)
						{
							this._record.ExpenseReportId = this._ongoingExpenseReports[result.Selected - 2].Id;
							this._tlActivity.EditText.Text = this._ongoingExpenseReports[result.Selected - 2].Name;
							this.SetDirty(true);
							this._newReportWasCreated = false;
						}
					}
				}
			});
		}

		private void HandleAccomodationChange(object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard(this);
			// Stays 0 when the current type is unset or not in the list, so the first type is
			// preselected.
			int currentAccomodationIndex = 0;
			string[] options = new string[_accommodationTypes.Count];
			for (int i = 0; i < _accommodationTypes.Count; i++)
			{
				string type = StringResourceAccessor.GetString($"ACCOMMODATION_TYPE_{_accommodationTypes[i].Type}");
				// When no resource string exists for a type, the raw type value is shown.
				if (type == null)
				{
					type = _accommodationTypes[i].Type;
				}
				options[i] = type;
				if (_accommodationTypes[i].Type == _travelExpense.AccommodationType)
				{
					currentAccomodationIndex = i;
				}
			}

			new DialogHelper(this.SupportFragmentManager, this).AskForOption(StringResourceAccessor.GetString("ACCOMMODATION_TYPE"), options, currentAccomodationIndex, result =>
			{

				if (result.Result == DialogHelper.DialogResult.OK)
				{
					// Stores the type value; the field shows the label that was offered in the
					// dialog.
					_travelExpense.AccommodationType = _accommodationTypes[result.Selected].Type;
					this._tlAccomodation.EditText.Text = options[result.Selected];
					this.SetDirty(true);
				}
			});
		}

		/// <summary>
		/// Hands the record and its deduction lists to the deduction screen through application
		/// state, and the travel date range through extras. The first leg's Date1 and the last
		/// leg's Date2 must have values, because .Value on an empty nullable DateTime throws.
		/// </summary>
		private void HandleButtonDeductions(object sender, EventArgs args)
		{
			Helpers.HideSoftKeyboard(this);

			Application.TheApplication.ExpenseRecord = this._record;

			Intent intent = new Intent(this, typeof(SubsistenceAllowanceDedutionActivity));

			// With a 24-hour deduction period the range keeps the time of day; otherwise only the
			// date is sent.
			if (_category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS")
			{
				intent.PutExtra("DATE1", _travelExpense.Specifications[0].Date1.Value.ToString("yyyy-MM-dd HH:mm:ss"));
				intent.PutExtra("DATE2", _travelExpense.Specifications[_travelExpense.Specifications.Count - 1].Date2.Value.ToString("yyyy-MM-dd HH:mm:ss"));
			}
			else
			{
				intent.PutExtra("DATE1", _travelExpense.Specifications[0].Date1.Value.ToString("yyyy-MM-dd"));
				intent.PutExtra("DATE2", _travelExpense.Specifications[_travelExpense.Specifications.Count - 1].Date2.Value.ToString("yyyy-MM-dd"));
			}
			// When no deductions exist yet, they are generated from the category first, so the
			// deduction screen always receives a list.
			if (_travelExpense.Deductions.Count > 0)
			{
				Application.TheApplication.TravelDedutions = _travelExpense.Deductions;
			}
			else
			{
				_travelExpense.AddDeductions(_category);
				Application.TheApplication.TravelDedutions = _travelExpense.Deductions;
			}
			if (_travelExpense.Accomodations.Count > 0)
			{
				Application.TheApplication.TravelAccommodations = _travelExpense.Accomodations;
			}
			else
			{
				// An empty accommodation list is passed as null.
				Application.TheApplication.TravelAccommodations = null;
			}
			intent.PutExtra("param_stay_readonly", _readonly);
			intent.PutExtra("param_readonly", _readonly);
			intent.PutExtra("param_organization_id", _organizationId);

			// The result returns through OnActivityResult under the same request code.
			this.StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_TRAVEL_DEDUCTIONS);
		}

		private void HandleExpensesUploaded(object sender, UploadFinishedEventArgs args)
		{
			// Refreshes the current expense record.
			if (!this._newAllowance)
			{
				// After a sync, an existing record is re-read from CoreFacade and its verification
				// becomes the model again.
				if (!String.IsNullOrEmpty(this._record.Id))
				{
					this._record = CoreFacade.Instance.GetExpenseRecord(this._record.Id);
					this._travelExpense = this._record.TravelExpenseVerification;
				}
			}
		}

		private void HandleExpensesUpdated(object sender, UpdateFinishedEventArgs args)
		{
			// Refreshes the current expense record.
			if (!this._newAllowance)
			{
				// Same reload as after an upload; new allowances are skipped because they are not
				// in the store yet.
				if (!String.IsNullOrEmpty(this._record.Id))
				{
					this._record = CoreFacade.Instance.GetExpenseRecord(this._record.Id);
					this._travelExpense = this._record.TravelExpenseVerification;
				}
			}
		}

		/// <summary>
		/// The clicked field's tag gives the leg being edited. Destinations come weight-sorted,
		/// without the category's home destination unless the settings allow it. OK stores the
		/// chosen id on the leg and shows its name.
		/// </summary>
		private void HandleDestinationChange(object sender, EventArgs args)
		{
			TravelSpecification spec = ((TravelSpecificationHolder)((View)sender).Tag).Specification;
			EditText et = sender as EditText;
			int currentDestinationIndex = 0;
			IList<Destination> coun = CoreFacade.Instance.GetDestinationsWeightSorted(_organization.Id);
			int count = 0;
			string id = null;
			if (this._record != null)
			{
				id = this._record.CategoryId;
				var cat = CoreFacade.Instance.GetExpenseCategory(id);
				if (!cat.AllowanceSettings.HomeCountryAsDestination)
				{
					// Iterates over a copy so that Remove on the list does not disturb the
					// enumeration.
					foreach (var c in coun.ToList())
					{
						if (c.Id == cat.HomeDestinationId)
						{
							coun.Remove(c);
						}
					}
				}
			}
			// With no destinations left, nothing is shown and the leg is unchanged.
			if (coun != null && coun.Count > 0)
			{
				string[] options = new string[coun.Count];
				foreach (Destination c in coun)
				{
					options[count] = c.Name;
					if (spec.CountryId == c.Id)
					{
						currentDestinationIndex = count;
					}
					count++;
				}

				// result.Selected indexes coun, whose order matches the options array built above.
				new DialogHelper(SupportFragmentManager, null).AskForOption(StringResourceAccessor.GetString("SELECT_DESTINATION"), options, currentDestinationIndex, result =>
				{
					if (result.Result == DialogHelper.DialogResult.OK)
					{
						Destination c = coun[result.Selected];
						spec.CountryId = c.Id;
						et.Text = c.Name;
						this.SetDirty(true);
					}
				}
				);
			}
		}


		// BASE CALLBACKS FOR DAY FRAGMENT ///////////
		private void HandlePreSetDate(DateChangedArgs.UpdateType updateType, Object callbackArgs, System.Threading.Tasks.TaskCompletionSource<bool> task)
		{
			// Called by a picker before a change is applied; completing the task with true applies
			// it and false cancels it. Only a date-part change (not a time change) to the start
			// leg's Date1 or the end leg's Date2 asks first, and only when deductions exist,
			// because HandleDateChange then rebuilds them.
			DateTimeChangeArgs args = callbackArgs as DateTimeChangeArgs;

			bool doChanges = false;

			if (args.Specification.IsTravelStart && args.WhichDate == DateTimeChangeArgs.WHICH_DATE.DATE1)
			{
				doChanges = true;
			}
			if (args.Specification.IsTravelEnd && (args.WhichDate == DateTimeChangeArgs.WHICH_DATE.DATE2))
			{
				doChanges = true;
			}
			if (doChanges && updateType == DateChangedArgs.UpdateType.DATE && _travelExpense.Deductions != null && _travelExpense.Deductions.Count > 0)
			{
				new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("MEAL_DEDUCTIONS_EXIST_WARNING"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
				{
					if (result.Result == DialogHelper.DialogResult.OK)
					{
						task.SetResult(true);
					}
					else
					{
						task.SetResult(false);
					}
				}
				);
			}
			else
			{
				task.SetResult(true);
			}
		}

		/// <summary>
		/// Writes the new value into the leg and remembers it as the next default date. A date-part
		/// change to the start Date1 or the end Date2 rebuilds the deductions from the category.
		/// Saved deductions and accommodations are staged for deletion, and accommodations are not
		/// regenerated.
		/// </summary>
		private void HandleDateChange(object sender, DateChangedArgs args)
		{
			if (_isInitialized)
			{
				DateTimeChangeArgs obj = args.Args as DateTimeChangeArgs;
				TravelSpecification spec = obj.Specification;
				if (obj.WhichDate == DateTimeChangeArgs.WHICH_DATE.DATE1)
				{
					spec.Date1 = args.Date;
				}
				else
				{
					spec.Date2 = args.Date;
				}
				_previouslySelectedDate = args.Date;
				this.SetDirty(true);

				bool doChange = false;
				if (spec.IsTravelStart && obj.WhichDate == DateTimeChangeArgs.WHICH_DATE.DATE1)
				{
					doChange = true;
				}
				if (spec.IsTravelEnd && (obj.WhichDate == DateTimeChangeArgs.WHICH_DATE.DATE2))
				{
					doChange = true;
				}

				if (doChange && args.TypeOfUpdate == DateChangedArgs.UpdateType.DATE)
				{
					// Walks backwards so that RemoveAt does not shift entries not yet visited.
					// Entries without an Id were never saved and are simply dropped.
					for (int i = this._travelExpense.Deductions.Count - 1; i >= 0; --i)
					{
						TravelDeduction deduction = this._travelExpense.Deductions[i];
						if (!String.IsNullOrEmpty(deduction.Id))
						{
							deduction.Delete = true;
							_deductionsToMarkDeleted.Add(deduction);
						}
						this._travelExpense.Deductions.RemoveAt(i);
					}
					this._travelExpense.AddDeductions(_category);

					for (int i = this._travelExpense.Accomodations.Count - 1; i >= 0; --i)
					{
						TravelAccomodation accommodation = this._travelExpense.Accomodations[i];
						if (!String.IsNullOrEmpty(accommodation.Id))
						{
							accommodation.Delete = true;
							_accommodationsMarkDeleted.Add(accommodation);
						}
						this._travelExpense.Accomodations.RemoveAt(i);
					}
				}
			}
			// "U" prints the universal full date and time pattern.
			Utilities.WriteLine("Got date: {0}", args.Date.ToString("U"));
		}

		/// <summary>
		/// Passed to each picker as the date it opens with.
		/// </summary>
		private DateTime GetDefaultDate()
		{
			return _previouslySelectedDate;
		}

		/// <summary>
		/// visibleType decides how a picker is added. "OFF" hides it. "SELECTABLE" adds a checkbox
		/// above it that shows or hides it through OnClick. Any other value adds it always visible.
		/// whichDate is 1 or 2 and ends up in the checkbox tag.
		/// </summary>
		private void AddDateTime(DateTimePickerFloatEdit eDate, string visibleType, string checkBoxText, TravelSpecification specification, bool dateEnabled, LinearLayout parent, int whichDate)
		{
			// The picker is neither added to the card nor to _dateTimePickerList, so
			// EnableDisableUI never touches it.
			if (visibleType == "OFF")
			{
				eDate.View.Visibility = ViewStates.Gone;
				return;
			}
			else if (visibleType == "SELECTABLE")
			{
				LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
				layoutParams.LeftMargin = (int)ScreenMetrics.DpToPixels(7, this);

				CheckBox isTimeSpecifiedCheckbox = new CheckBox(this);
				isTimeSpecifiedCheckbox.Tag = new TravelSpecificationHolder()
				{
					Specification = specification,
					eDate = eDate,
					WhichDate = whichDate,
					checkBoxText = checkBoxText
				};
				isTimeSpecifiedCheckbox.Text = checkBoxText;
				isTimeSpecifiedCheckbox.Checked = dateEnabled;
				parent.AddView(isTimeSpecifiedCheckbox, layoutParams);
				parent.AddView(eDate.View, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
				_dateTimePickerList.Add(eDate);
				// An unchecked date starts hidden; OnClick shows it when the box is checked.
				if (!dateEnabled)
				{
					eDate.View.Visibility = ViewStates.Gone;
				}

				// Clicks reach this activity's OnClick, which reads the holder from the tag.
				isTimeSpecifiedCheckbox.SetOnClickListener(this);
				return;
			}
			else
			{
				parent.AddView(eDate.View, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
				_dateTimePickerList.Add(eDate);
			}
		}

		/// <summary>
		/// Start legs are checked first, then continuous, then end, so a leg with several flags
		/// uses the first match. A leg with none of them gets "ON".
		/// </summary>
		private string GetVisibleType(TravelSpecification specification, int whichDate)
		{
			if (specification.IsTravelStart)
			{
				if (whichDate == 1)
				{
					return _category.AllowanceSettings.InternationalStartDate1Type;
				}
				else
				{
					return _category.AllowanceSettings.InternationalStartDate2Type;
				}
			}
			else if (specification.IsTravelContinuous)
			{
				if (whichDate == 1)
				{
					return _category.AllowanceSettings.InternationalContinuousDate1Type;
				}
				else
				{
					return _category.AllowanceSettings.InternationalContinuousDate2Type;
				}
			}
			else if (specification.IsTravelEnd)
			{
				if (whichDate == 1)
				{
					return _category.AllowanceSettings.InternationalEndDate1Type;
				}
				else
				{
					return _category.AllowanceSettings.InternationalEndDate2Type;
				}
			}
			else
			{
				return "ON";
			}
		}

		/// <summary>
		/// Builds one card per leg. A continuous leg gets a destination picker at the top, and
		/// start and end legs get a title. Each card then gets two date pickers. Only extra
		/// continuous legs get a remove button, which undoes the insertion through
		/// RemoveSpecification.
		/// </summary>
		private View CreateSpecificationView(TravelSpecification specification, Destination country)
		{
			CardView cardView = new CardView(this);
			cardView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			((LinearLayout.LayoutParams)cardView.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5, this), (int)ScreenMetrics.DpToPixels(5, this), (int)ScreenMetrics.DpToPixels(5, this), (int)ScreenMetrics.DpToPixels(5, this));
			cardView.CardElevation = ScreenMetrics.DpToPixels(3, this);
			if (Helpers.IsDarkMode())
				cardView.SetCardBackgroundColor(Resource.Color.Primary_Document_Dark);
			cardView.Radius = ScreenMetrics.DpToPixels(5, this);
			cardView.UseCompatPadding = true;

			LinearLayout linearLayout = new LinearLayout(this);
			linearLayout.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			linearLayout.Orientation = Orientation.Vertical;



			TextInputLayout tlDestination = null;
			// Only continuous legs choose a country; start and end legs use the home destination
			// without showing a field.
			if (specification.IsTravelContinuous)
			{
				LinearLayout ll1 = new LinearLayout(this);
				View destinationPicker = this.LayoutInflater.Inflate(Resource.Layout.FloatEdit, null);
				tlDestination = destinationPicker.FindViewById<TextInputLayout>(Resource.Id.floatEditBox);
				tlDestination.EditText.Focusable = false;
				tlDestination.EditText.InputType = InputTypes.Null;
				tlDestination.Hint = StringResourceAccessor.GetString("TRAVEL_DESTINATION");
				tlDestination.EditText.Click += HandleDestinationChange;
				tlDestination.EditText.Text = country != null ? country.Name : null;
				// HandleDestinationChange reads the leg back from this tag.
				tlDestination.EditText.Tag = new TravelSpecificationHolder() { Specification = specification };
				tlDestination.EditText.SetTextSize(ComplexUnitType.Sp, 16);
				tlDestination.EditText.SetTypeface(Typeface.DefaultBold, TypefaceStyle.BoldItalic);
				_destinationList.Add(tlDestination);

				LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
				lp.SetMargins(0, (int)ScreenMetrics.DpToPixels(10, this), 0, 0);
				linearLayout.AddView(destinationPicker, lp);
			}
			else
			{
				TextView txt = new TextView(this);
				if (specification.IsTravelStart)
				{
					txt.Text = StringResourceAccessor.GetString("TRAVEL_START");
				}
				else
				{
					txt.Text = StringResourceAccessor.GetString("TRAVEL_END");
				}
				LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
				layoutParams.SetMargins((int)ScreenMetrics.DpToPixels(10, this), (int)ScreenMetrics.DpToPixels(10, this), 0, (int)ScreenMetrics.DpToPixels(5, this));
				txt.SetTextSize(ComplexUnitType.Sp, 16);
				txt.SetTypeface(Typeface.DefaultBold, TypefaceStyle.BoldItalic);
				linearLayout.AddView(txt, layoutParams);
			}



			string atype, btype, checkBoxText1, checkBoxText2;
			if (specification.IsTravelStart)
			{
				// Each label key resolves to text used both as the picker's label and as the
				// checkbox text.
				checkBoxText1 = atype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalStartDate1Label);
				checkBoxText2 = btype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalStartDate2Label);


			}
			else if (specification.IsTravelContinuous)
			{
				checkBoxText1 = atype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalContinuousDate1Label);
				checkBoxText2 = btype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalContinuousDate2Label);

			}
			else
			{
				checkBoxText1 = atype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalEndDate1Label);
				checkBoxText2 = btype = StringResourceAccessor.GetString(_category.AllowanceSettings.InternationalEndDate2Label);

			}
			// A null Date1 gives default(DateTime) to the picker, the same value as the MinValue
			// placeholder.
			DateTimePickerFloatEdit eDate1 = new DateTimePickerFloatEdit(this, atype, checkBoxText1, this.HandleDateChange, specification.Date1.GetValueOrDefault(), new DateTimeChangeArgs() { WhichDate = DateTimeChangeArgs.WHICH_DATE.DATE1, Specification = specification }, _readonly, this.HandlePreSetDate, this.GetDefaultDate, _organization);

			AddDateTime(eDate1, this.GetVisibleType(specification, 1), checkBoxText1, specification, specification.Date1Enabled, linearLayout, 1);

			DateTimePickerFloatEdit eDate2 = new DateTimePickerFloatEdit(this, btype, checkBoxText2, this.HandleDateChange, specification.Date2.GetValueOrDefault(), new DateTimeChangeArgs() { WhichDate = DateTimeChangeArgs.WHICH_DATE.DATE2, Specification = specification }, _readonly, this.HandlePreSetDate, this.GetDefaultDate, _organization);

			AddDateTime(eDate2, this.GetVisibleType(specification, 2), checkBoxText2, specification, specification.Date2Enabled, linearLayout, 2);
			FrameLayout frame = new FrameLayout(this); // Ensures that the remove button will do straight over the tip fields of date pickers.
			FrameLayout.LayoutParams framelp = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
			frame.AddView(linearLayout, framelp);
			// _specMiddle is one of the three fixed legs and cannot be removed.
			if (specification.IsTravelContinuous && specification != _specMiddle)
			{
				FrameLayout.LayoutParams relativelayoutparams = new FrameLayout.LayoutParams((int)ScreenMetrics.DpToPixels(40, this), (int)ScreenMetrics.DpToPixels(40, this), GravityFlags.Right | GravityFlags.Top);
				Button btn = new Button(this);
				btn.Text = "X";
				btn.SetTextColor(Android.Graphics.Color.Red);
				btn.Tag = frame;
				btn.Click += (sender, e) =>
				{
					// Ignored while read-only, even though the button stays visible.
					if (!this._readonly)
					{
						// Confirmation is asked only when the leg has a date or a country.
						if (SpecificationIsDirty(specification))
						{
							new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("SPECIFICATION_CHANGED_REMOVAL_WARNING"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
							{
								if (result.Result == DialogHelper.DialogResult.OK)
								{
									RemoveSpecification(cardView, eDate1, eDate2, specification, tlDestination);
								}
							});
						}
						else
						{
							RemoveSpecification(cardView, eDate1, eDate2, specification, tlDestination);
						}
					}
				};
				frame.AddView(btn, relativelayoutparams);
			}
			((ViewGroup)cardView).AddView(frame);
			return cardView;
		}

		private void RemoveSpecification(View v, DateTimePickerFloatEdit e1, DateTimePickerFloatEdit e2, TravelSpecification specification, TextInputLayout destination)
		{
			// Undoes everything CreateSpecificationView and AddContinuesView registered for this
			// leg, so that later insert indexes and EnableDisableUI loops stay correct.
			this.SetDirty(true);
			_root.RemoveView(v); // view removal
			_dateTimePickerList.Remove(e1);
			_dateTimePickerList.Remove(e2);
			if (destination != null)
			{
				_destinationList.Remove(destination);
			}
			_specsContinue.Remove(specification); // model removal
			if (!String.IsNullOrEmpty(specification.Id)) // Mark specification as deleted if saved in DB.
			{
				specification.Delete = true;
				_specsToDelete.Add(specification); // batch removal
			}
			_buttonAddTravelDestinationIndex--; // decrement count of dynamic views inserted in root layout.
		}

		private bool SpecificationIsDirty(TravelSpecification specification)
		{
			bool dirty = true;
			// A leg counts as untouched only when both dates equal default(DateTime) and it has no
			// country. A null date does not equal default(DateTime), so a leg whose dates are null
			// counts as changed.
			if (specification.Date1 == default(DateTime) && specification.Date2 == default(DateTime))
			{
				if (string.IsNullOrEmpty(specification.CountryId))
				{
					dirty = false;
				}
			}
			return dirty;
		}


		// INTERFACES
		public bool BeforePropertyChanged(object[] definitions)
		{
			// Always allows script-driven property changes.
			return true;
		}

		public void PropertyChanged(object[] objDefinitions)
		{
			// Applies script changes to the custom field controls kept in _customViews.
			CustomFieldHelper.PropertyChanged(objDefinitions, this, this._customViews);
		}

		public void PropertyStatusChanged(object[] objDefinitions)
		{
			// Applies script status changes to the same custom field controls.
			CustomFieldHelper.PropertyStatusChanged(objDefinitions, this, this._customViews);
		}

		/// <summary>
		/// No action on this screen.
		/// </summary>
		public void ExternalReceiptLoaded(object receipt)
		{
		}

		/// <summary>
		/// No action on this screen.
		/// </summary>
		public void Confirm(string definitionId, string dialogText)
		{
		}

		/// <summary>
		/// When populateContainerObject is true, custom field values are first copied into the
		/// record; the record is then serialized.
		/// </summary>
		public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true)
		{
			if (populateContainerObject)
			{
				CoreFacade.Instance.PopulateContainer(this._record);
			}
			return core.SAL.Helpers.SerializeAll(this._record);
		}

		public bool OnTouch(View v, Android.Views.MotionEvent e)
		{
			// The callback clears the list value of the touched field's definition by storing an
			// empty tag with SortOrder -1, then marks the screen dirty.
			CustomFieldDefinitionTag tag = v.Tag as CustomFieldDefinitionTag;
			return CustomFieldHelper.OnTouch(v, e, (CustomFieldDefinition arg1, CustomFieldValueTag arg2) =>
			{
				CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, new CustomFieldValueTag { Id = null, Value = null, SortOrder = -1 });
				SetDirty(true);
				return 1;
			});
		}

		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
			// Stores the chosen list value for the definition in the clicked view's tag and marks
			// the screen dirty.
			CustomFieldDefinitionTag tag = view.Tag as CustomFieldDefinitionTag;
			CustomFieldHelper.OnItemClick(parent, view, position, id, (CustomFieldDefinition def, CustomFieldValueTag tag2) =>
			{
				CoreFacade.Instance.SetListValue(tag.CustomFieldDefinition, tag2);
				SetDirty(true);
				return 1;
			}
			);
		}

		/// <summary>
		/// Rebuilds the menu only when the flag actually changes, because OnCreateOptionsMenu shows
		/// the save icon only while edits are unsaved.
		/// </summary>
		protected void SetDirty(bool dirty)
		{
			if (dirty != this._isDirty)
			{
				this.InvalidateOptionsMenu();
			}
			this._isDirty = dirty;
		}

		/// <summary>
		/// Turns the dialog callback into an awaitable result. No validation responses gives true.
		/// Responses that still allow saving ask the user. Fatal responses show an alert and give
		/// false.
		/// </summary>
		private async System.Threading.Tasks.Task<bool> CheckCustomFields()
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
			IList<ValidateResponse> responses = await CoreFacade.Instance.Validate(_record.Verification.Identifier);
			if (responses.Count > 0)
			{
				if (ValidateResponse.CanSave(responses))
				{
					new DialogHelper(SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("VALIDATION_FAILED"), ValidateResponse.FormatText(responses) + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
					{
						if (result.Result == DialogHelper.DialogResult.OK)
						{
							tcs.SetResult(true);
						}
						else
						{
							tcs.TrySetResult(false);
						}
					}
				);
				}
				else
				{
					new Helpers.Alert(ValidateResponse.FormatFatalText(responses), StringResourceAccessor.GetString("ERROR"), this);
					tcs.SetResult(false);
				}
			}
			else
			{
				tcs.SetResult(true);
			}
			return await tcs.Task;
		}

		/// <summary>
		/// Only date checkboxes carry a TravelSpecificationHolder. Checking one shows the picker
		/// and clears the box label, since the picker has the same text; unchecking hides the
		/// picker and restores the label. WhichDate selects Date1Enabled or Date2Enabled.
		/// </summary>
		public void OnClick(View v)
		{
			TravelSpecificationHolder holder = v.Tag as TravelSpecificationHolder;
			var checkBox = v as CheckBox;
			if (holder != null && checkBox != null)
			{
				SetDirty(true);
				if (checkBox.Checked)
				{
					holder.eDate.View.Visibility = ViewStates.Visible;
					checkBox.Text = "";
				}
				else
				{
					holder.eDate.View.Visibility = ViewStates.Gone;
					checkBox.Text = holder.checkBoxText;
				}

				if (holder.WhichDate == 1)
				{
					holder.Specification.Date1Enabled = checkBox.Checked;
				}
				else
				{
					holder.Specification.Date2Enabled = checkBox.Checked;
				}
			}
		}
	}
}

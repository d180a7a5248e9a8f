/*
 * Shows an editing screen for the meal and accommodation deductions of one travel expense record,
 * with one card per allowance period between the DATE1 and DATE2 intent extras. OnCreate builds
 * working lists from the application-wide TravelDedutions and TravelAccommodations. It then
 * creates a card per period with breakfast, lunch and dinner checkboxes and deduction-type fields,
 * optionally followed by an accommodation checkbox card. Each checkbox carries a DeductionHolder
 * or AccommodationHolder in its Tag, and the shared OnClick handler uses that holder to update the
 * working records and the sibling views of the same card. The save menu item calls Save, which
 * hands the working lists back to the application and finishes with Result.Ok; backing out with
 * unsaved edits asks for confirmation and finishes with Result.Canceled without handing them back.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Java.Lang;
using com.torrolix.mobile.resources;
using System.Linq;
using PopupMenu = Android.Support.V7.Widget.PopupMenu;

namespace com.torrolix.mobile.droid
{

    /// <summary>
    /// The activity is locked to sensor portrait and is not a launcher entry. It registers itself
    /// as the click listener for every meal and accommodation checkbox it builds (see
    /// GetCheckBoxListener and OnClick).
    /// </summary>
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", MainLauncher = false, Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]

    public class SubsistenceAllowanceDedutionActivity : AppCompatActivity, Android.Views.View.IOnClickListener
    {

        /// <summary>
        /// The vertical container that receives the info text, every period card and every
        /// accommodation card, in the order they are built.
        /// </summary>
        protected LinearLayout _root;
        protected ScrollView _scroll;
        /// <summary>
        /// Working copies of the application's deductions, one per period and indexed like the
        /// periods list. They only reach the application when Save runs.
        /// </summary>
        protected List<com.torrolix.mobile.core.BL.TravelDeduction> _dedutions;
        /// <summary>
        /// Working copies of the application's accommodation records. OnClick adds records to this
        /// list or removes unsaved ones from it, and GetAccommodation searches it when an
        /// accommodation card is built.
        /// </summary>
        protected List<com.torrolix.mobile.core.BL.TravelAccomodation> _accommodations;
        /// <summary>
        /// When true, checkboxes and type fields are created disabled and without a click listener.
        /// The save menu item toggles this flag.
        /// </summary>
        protected bool _readonly;
        /// <summary>
        /// Kept from OnCreateOptionsMenu so OnOptionsItemSelected can change the icon of the yes
        /// item. It stays null when _stayReadonly is set, because no menu is inflated then.
        /// </summary>
        protected IMenu _menu;
        /// <summary>
        /// True when the application already held deductions. In that case the existing entries are
        /// reused by index, and their count must match the number of periods or the activity
        /// cancels.
        /// </summary>
        protected bool _haveDeductions;
        /// <summary>
        /// Set by any checkbox or popup-menu change. OnBackPressed uses it to decide whether to ask
        /// before discarding the working lists.
        /// </summary>
        protected bool _isDirty;

        /// <summary>
        /// From the param_stay_readonly extra. When set, no options menu is inflated, so there is
        /// no way to switch into edit mode or to save.
        /// </summary>
        protected bool _stayReadonly;
        /// <summary>
        /// A third of the display width in pixels. Each meal checkbox and each type field gets this
        /// width so the three meals line up in columns.
        /// </summary>
        protected int _tilWidth;
        protected ArrayAdapter<string> adapter;
        protected ArrayAdapter<string> adapterWithBreakfast;

        protected com.torrolix.mobile.core.BL.Organization _organization;
        protected com.torrolix.mobile.core.BL.ExpenseCategory _category;
        protected com.torrolix.mobile.core.BL.ExpenseRecord _record;
        protected IList<com.torrolix.mobile.core.BL.Destination> _destinations;

        /// <summary>
        /// These flags record whether the category configures any accommodation types or any
        /// breakfast, lunch or dinner deduction types. A true flag means the matching list is
        /// non-null and has at least one entry, so index 0 of it can be read.
        /// </summary>
        protected bool _hasAccommodationTypes;
        protected List<com.torrolix.mobile.core.BL.AccommodationType> _accommodationTypes;
        protected bool _hasBreakfastDeductions;
        protected bool _hasLunchDeductions;
        protected bool _hasDinnerDeductions;
        /// <summary>
        /// True only for the 24HOURS period type with accommodation deductions enabled for the last
        /// period. When true, the final period also gets an accommodation card.
        /// </summary>
        protected bool _showAccommodationForLastPeriod = false;

        /// <summary>
        /// When true, a checked meal box means the meal flag on the deduction is false, and the
        /// reverse. Every read and write of a meal flag goes through this inversion.
        /// </summary>
        protected bool _invertedCheckboxes = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The screen width is split into thirds. For example, a 1080 px wide display gives 360
            // px per column.
            var d = WindowManager.DefaultDisplay;
            var p = new Android.Graphics.Point();
            d.GetSize(p);
            _tilWidth = p.X / 3;

            // New lists are built from each item's Clone(), so checkbox edits change these copies
            // rather than the application's lists until Save assigns them back.
            if (Application.TheApplication.TravelDedutions != null)
            {
                _dedutions = Clone(Application.TheApplication.TravelDedutions);
                _haveDeductions = true;
            }
            else
            {
                _dedutions = new List<com.torrolix.mobile.core.BL.TravelDeduction>();
            }

            if (Application.TheApplication.TravelAccommodations != null)
                _accommodations = Clone(Application.TheApplication.TravelAccommodations);
            else
                _accommodations = new List<com.torrolix.mobile.core.BL.TravelAccomodation>();

            // Without an expense record there is no category or periods to show, so the activity
            // closes at once.
            if (Application.TheApplication.ExpenseRecord != null)
            {
                _record = Application.TheApplication.ExpenseRecord;
                _category = _record.GetExpenseCategory();

                _invertedCheckboxes = _category.AllowanceSettings.InvertTravelDeductionCheckboxes;
            }
            else
            {
                Finish();
                return;
            }

            if (_category != null && _category.AllowanceSettings != null)
            {
                // Each flag requires a non-empty list of types. Later code reads element 0 of
                // these lists only behind these flags.
                _hasBreakfastDeductions = _category.AllowanceSettings.BreakfastDeductionTypes != null && _category.AllowanceSettings.BreakfastDeductionTypes.Count() > 0;
                _hasLunchDeductions = _category.AllowanceSettings.LunchDeductionTypes != null && _category.AllowanceSettings.LunchDeductionTypes.Count() > 0;
                _hasDinnerDeductions = _category.AllowanceSettings.DinnerDeductionTypes != null && _category.AllowanceSettings.DinnerDeductionTypes.Count() > 0;

                _hasAccommodationTypes = _category.AllowanceSettings.AccommodationTypes != null && _category.AllowanceSettings.AccommodationTypes.Count() > 0;
                // The accommodation card for the last period is offered only when the period type
                // is 24HOURS and the category enables accommodation deductions in the last period.
                _showAccommodationForLastPeriod = _category.AllowanceSettings.AccommodationDeductionsActiveInLastPeriod && _category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS";
            }

            var swe = com.torrolix.mobile.core.CoreFacade.Instance.GetDestinations(_record.OrganizationId).FirstOrDefault(dest => dest.Isocode == "SWE");

            if (swe != null)
            {
                var sweId = swe.Id;
            }

            if (_category.HomeDestinationId != null)
            {
                var homeDestinationId = _category.HomeDestinationId;
            }

            if (_hasAccommodationTypes)
            {
                _accommodationTypes = _category.AllowanceSettings.AccommodationTypes;
            }

            // The destinations come back sorted by weight for the record's organization.
            _destinations = com.torrolix.mobile.core.CoreFacade.Instance.GetDestinationsWeightSorted(_record.OrganizationId);

            // param_stay_readonly controls whether a menu exists at all, while param_readonly only
            // sets the starting mode.
            _stayReadonly = Intent.GetBooleanExtra("param_stay_readonly", false);
            _readonly = Intent.GetBooleanExtra("param_readonly", false);

            var orgId = Intent.GetStringExtra("param_organization_id");

            _organization = com.torrolix.mobile.core.CoreFacade.Instance.GetOrganization(orgId);
            if (_organization != null)
            {
                // Because && binds tighter than ||, this reads as (accent set and different from
                // the app's org_accent) or API below 21. The resource string has the form
                // "#AARRGGBB", so Substring(3) keeps RRGGBB, and the organization color "#RRGGBB"
                // loses its '#' via Substring(1). For example, "#ff1a2b3c" and "#1a2b3c" both give
                // "1a2b3c" and count as equal.
                if (_organization.AccentColor != null && !Resources.GetString(Resource.Color.org_accent).Substring(3).Equals(_organization.AccentColor.Substring(1)) || (int)Build.VERSION.SdkInt < 21)
                {
                    // SetTheme runs before SetContentView, so the toolbar theme applies when the
                    // layout is inflated.
                    SetTheme(Resource.Style.SparaKvittot_Theme4_Toolbar);
                }
            }

            // DateTime.Parse throws if either extra is missing or unparsable, so callers must pass
            // both dates.
            DateTime d1 = DateTime.Parse(Intent.GetStringExtra("DATE1"));

            DateTime d2 = DateTime.Parse(Intent.GetStringExtra("DATE2"));

            // A range that ends before it starts is collapsed to a single day.
            if (d2 < d1)
            {
                d2 = d1;
            }

            var date = d1;
            var number = 0;

            // For 24HOURS the card count is the number of periods the verification produces.
            // Otherwise it is the inclusive count of calendar days. For example, d1 at day N and
            // d2 two days later gives Days = 2 and number = 3. The loop below indexes periods up
            // to number - 1, so the periods list must hold at least that many entries.
            var periods = _record.TravelExpenseVerification.GetPeriods(_category);

            if (_category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS")
            {
                number = periods.Count;
            }
            else
            {
                TimeSpan dayDifference = d2.Subtract(d1);
                number = dayDifference.Days + 1;
            }

            SetContentView(Resource.Layout.nextinvoices_subsistence_detections_layout);

            var infoCard = new TextView(this);
            infoCard.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.BoldItalic);
            // The instruction text depends on the inverted mode, because in that mode the user
            // ticks the meals that were not provided.
            infoCard.Text = _invertedCheckboxes ? com.torrolix.mobile.core.Utilities.GetStringByBookingCountry("SELECT_FOOD_AND_ACCOMMODATION_INVERTED_INFO") : com.torrolix.mobile.core.Utilities.GetStringByBookingCountry("SELECT_FOOD_AND_ACCOMMODATION_INFO");
            infoCard.Gravity = GravityFlags.CenterHorizontal;

            var infoCardlp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

            ((ViewGroup.MarginLayoutParams)infoCardlp).SetMargins(0, (int)ScreenMetrics.DpToPixels(5, this), 0, 0);

            ((View)infoCard).LayoutParameters = infoCardlp;

            _scroll = FindViewById<ScrollView>(Resource.Id.scroll);
            _root = FindViewById<LinearLayout>(Resource.Id.root);

            _root.ShowDividers = ShowDividers.Middle;
            _root.SetDividerDrawable(Resources.GetDrawable(Resource.Drawable.trip_divider_big));
            // In dark mode the root shows no dividers between cards.
            if (Helpers.IsDarkMode())
            {
                _root.ShowDividers = ShowDividers.None;
            }

            _root.AddView(infoCard);

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("FOOD_AND_ACCOMMODATION");

            var layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            ((ViewGroup.MarginLayoutParams)layoutParams).SetMargins((int)ScreenMetrics.DpToPixels(2, this), (int)ScreenMetrics.DpToPixels(2, this), (int)ScreenMetrics.DpToPixels(2, this), (int)ScreenMetrics.DpToPixels(2, this));

            // Existing deductions are matched to periods by position. If the counts differ, the
            // activity cancels rather than pair a deduction with the wrong period.
            if (_haveDeductions && number != _dedutions.Count)
            {
                SetResult(Result.Canceled);
                Finish();
                return;
            }

            Android.Views.View cv = null;
            DateTime? dateFrom = null;

            // Each pass builds one period card. It also adds an accommodation card after it when
            // the conditions below allow.
            for (int i = 0; i < number; i++)
            {
                bool last = i == (number - 1);

                var period = periods[i];

                com.torrolix.mobile.core.BL.TravelDeduction t;

                // Reusing by index or appending a new deduction leaves _dedutions with exactly
                // number entries, in period order.
                if (_haveDeductions)
                {
                    t = _dedutions[i];
                }
                else
                {
                    t = new com.torrolix.mobile.core.BL.TravelDeduction();
                    _dedutions.Add(t);
                }

                var card = new CardView(this);

                card.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
                card.CardElevation = ScreenMetrics.DpToPixels(3f, this);
                if (!Helpers.IsDarkMode())
                {
                    card.SetCardBackgroundColor((int)Android.Graphics.Color.ParseColor("#FFFFFF"));
                }
                else
                {
                    card.SetCardBackgroundColor((int)Android.Graphics.Color.ParseColor("#000000"));
                }
                card.Radius = ScreenMetrics.DpToPixels(5, this);
                card.UseCompatPadding = true;

                cv = LayoutInflater.Inflate(Resource.Layout.nextinvoices_subsistence_detections_entry_layout, null);

                // The specialRoot area stays invisible, so it still takes space in the entry
                // layout.
                cv.FindViewById<LinearLayout>(Resource.Id.specialRoot).Visibility = ViewStates.Invisible;

                var hasTextView = true;
                var textView = cv.FindViewById<TextView>(Resource.Id.title);
                textView.Text = period.Label;

                // dateFrom marks the start of this period. For DAYS and 24HOURS, date then
                // advances one day, so the accommodation card spans from dateFrom to the next
                // period's start. For other period types both values stay equal.
                dateFrom = date;

                if (_category.AllowanceSettings.TravelDeductionPeriodType == "DAYS"
                    || _category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS")
                {
                    date = date.AddDays(1);
                }

                var breakFast = cv.FindViewById<CheckBox>(Resource.Id.cbBreakFast);
                // Each meal checkbox gets its own DeductionHolder pointing at the shared deduction
                // t. The holders are cross-linked to the card's other views after all three are
                // built.
                breakFast.Tag = new DeductionHolder
                {
                    TravelDeduction = t,
                };
                // The box shows the stored flag, negated in inverted mode. For example, with
                // _invertedCheckboxes set and t.Breakfast false, the box starts checked.
                breakFast.Checked = _invertedCheckboxes ? !t.Breakfast : t.Breakfast;
                breakFast.SetOnClickListener(GetCheckBoxListener());
                breakFast.Enabled = !_readonly;
                // The label is blanked when the box is checked and breakfast types exist, because
                // the breakfast type field next to it carries the meal name as its hint.
                breakFast.Text = breakFast.Checked && _hasBreakfastDeductions ? "" : StringResourceAccessor.GetString("BREAKFAST");
                breakFast.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);
                // Invisible, rather than Gone, keeps the column's width, so the other two meals
                // stay aligned when breakfast deduction is turned off.
                breakFast.Visibility = _category.AllowanceSettings.UseBreakfastDeduction ? ViewStates.Visible : ViewStates.Invisible;

                // Tinting the check mark needs ButtonDrawable, which is only read on API 23 and
                // later. A color string that ParseColor rejects throws, and the empty catch leaves
                // the default tint.
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (_organization != null && _organization.AccentColor != null)
                        try
                        {
                            breakFast.ButtonDrawable.SetColorFilter(Android.Graphics.Color.ParseColor(_organization.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                        }
                        catch
                        {
                        }
                }

                var lunch = cv.FindViewById<CheckBox>(Resource.Id.cbLunch);
                lunch.Tag = new DeductionHolder
                {
                    TravelDeduction = t,
                };
                lunch.Checked = _invertedCheckboxes ? !t.Lunch : t.Lunch;
                lunch.SetOnClickListener(GetCheckBoxListener());
                lunch.Enabled = !_readonly;
                lunch.Text = lunch.Checked && _hasLunchDeductions ? "" : StringResourceAccessor.GetString("LUNCH");
                lunch.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);
                lunch.Visibility = _category.AllowanceSettings.UseLunchDeduction ? ViewStates.Visible : ViewStates.Invisible;

                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (_organization != null && _organization.AccentColor != null)
                        try
                        {
                            lunch.ButtonDrawable.SetColorFilter(Android.Graphics.Color.ParseColor(_organization.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                        }
                        catch
                        {
                        }
                }


                var dinner = cv.FindViewById<CheckBox>(Resource.Id.cbDinner);
                dinner.Tag = new DeductionHolder
                {
                    TravelDeduction = t,
                };
                dinner.Checked = _invertedCheckboxes ? !t.Dinner : t.Dinner;
                dinner.SetOnClickListener(GetCheckBoxListener());
                dinner.Enabled = !_readonly;
                dinner.Text = dinner.Checked && _hasDinnerDeductions ? "" : StringResourceAccessor.GetString("DINNER");
                dinner.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);
                dinner.Visibility = _category.AllowanceSettings.UseDinnerDeduction ? ViewStates.Visible : ViewStates.Invisible;
                if ((int)Build.VERSION.SdkInt >= 23)
                {
                    if (_organization != null && _organization.AccentColor != null)
                        try
                        {
                            dinner.ButtonDrawable.SetColorFilter(Android.Graphics.Color.ParseColor(_organization.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                        }
                        catch { }
                }

                // Both branches come down to the same test: after the boxes are set from t, this
                // is true exactly when t has breakfast, lunch and dinner all false. When it is
                // true, the type fields below start Gone.
                var onlyBaseOnePeriodActive = _invertedCheckboxes ? (breakFast.Checked && dinner.Checked && lunch.Checked) : (!breakFast.Checked && !dinner.Checked && !lunch.Checked);

                var tilBreakfast = cv.FindViewById<TextInputLayout>(Resource.Id.tilBreakfast);
                tilBreakfast.Hint = StringResourceAccessor.GetString("BREAKFAST");
                tilBreakfast.Enabled = !_readonly;
                // A null input type, together with Focusable = false below, stops the keyboard
                // from opening, so a tap only opens the type popup.
                tilBreakfast.EditText.InputType = Android.Text.InputTypes.Null;
                tilBreakfast.EditText.Text = t.DeductionTypeBreakfast != null ? StringResourceAccessor.GetString(t.DeductionTypeBreakfast) : "";
                // Because && binds before ||, the remembered type is the current one when it is
                // set and not PAID_YOURSELF, or when no breakfast types are configured. Otherwise
                // it is the first configured type. OnClick restores this value when the meal is
                // flagged again.
                tilBreakfast.Tag = new DeductionHolder()
                {
                    TravelDeduction = t,
                    deductionTypeBreakfastPrev = t.DeductionTypeBreakfast != null && t.DeductionTypeBreakfast != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() || !_hasBreakfastDeductions ? t.DeductionTypeBreakfast : _category.AllowanceSettings.BreakfastDeductionTypes[0].Type
                };

                // The field is Gone when there are no types or no meal is flagged. It is
                // Invisible, keeping its column, when only this box is unchecked, and otherwise it
                // stays as inflated.
                if (!_hasBreakfastDeductions)
                {
                    tilBreakfast.Visibility = ViewStates.Gone;
                }
                else if (onlyBaseOnePeriodActive)
                {
                    tilBreakfast.Visibility = ViewStates.Gone;
                }
                else if (!breakFast.Checked)
                {
                    tilBreakfast.Visibility = ViewStates.Invisible;
                }
                tilBreakfast.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);

                if (_hasBreakfastDeductions)
                {
                    // A type code with no localized string falls back to the raw code, so the
                    // field never shows null.
                    var deductionTypeBreakfastString = StringResourceAccessor.GetString(t.DeductionTypeBreakfast);

                    if (deductionTypeBreakfastString == null)
                    {
                        deductionTypeBreakfastString = t.DeductionTypeBreakfast;
                    }
                    
                    var firstBreakfastString = StringResourceAccessor.GetString(_category.AllowanceSettings.BreakfastDeductionTypes[0].Type);

                    if(firstBreakfastString == null)
                    {
                        firstBreakfastString = _category.AllowanceSettings.BreakfastDeductionTypes[0].Type;
                    }

                    // A null type shows empty text. PAID_YOURSELF shows the first configured
                    // type's label, matching the value remembered in the Tag. Any other type shows
                    // its own label.
                    tilBreakfast.EditText.Text = t.DeductionTypeBreakfast != null ? (t.DeductionTypeBreakfast != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() ? deductionTypeBreakfastString : firstBreakfastString) : "";
                    // Each tap opens a popup of the configured breakfast types. The chosen item's
                    // id is a SortOrder, so Find maps it back to the first type with that
                    // SortOrder. Both the deduction and the remembered value then get the chosen
                    // code.
                    tilBreakfast.EditText.Click += (sender, e) =>
                    {
                        Helpers.HideSoftKeyboard(this);
                        SetupDeductionMenu(tilBreakfast, _category.AllowanceSettings.BreakfastDeductionTypes, (sender2, e2) =>
                        {
                            _isDirty = true;
                            var selectedType = _category.AllowanceSettings.BreakfastDeductionTypes.Find(ded => ded.SortOrder == e2.Item.ItemId);

                            var str = StringResourceAccessor.GetString(selectedType.Type);
                            tilBreakfast.EditText.Text = str;
                            ((DeductionHolder)tilBreakfast.Tag).deductionTypeBreakfastPrev = ((DeductionHolder)tilBreakfast.Tag).TravelDeduction.DeductionTypeBreakfast = selectedType.Type;
                        });
                    };
                }

                tilBreakfast.EditText.Focusable = false;

                var tilLunch = cv.FindViewById<TextInputLayout>(Resource.Id.tilLunch);
                tilLunch.Hint = StringResourceAccessor.GetString("LUNCH");
                tilLunch.Enabled = !_readonly;
                tilLunch.EditText.InputType = Android.Text.InputTypes.Null;
                // The lunch field follows the same rules as breakfast, using the lunch type list
                // and the lunch flag.
                tilLunch.EditText.Text = t.DeductionTypeLunch != null ? StringResourceAccessor.GetString(t.DeductionTypeLunch) : "";
                // The remembered lunch type is chosen like the breakfast one: the current type
                // unless it is null or PAID_YOURSELF while lunch types exist, in which case the
                // first lunch type is used.
                tilLunch.Tag = new DeductionHolder()
                {
                    TravelDeduction = t,
                    deductionTypeLunchPrev = t.DeductionTypeLunch != null && t.DeductionTypeLunch != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() || !_hasLunchDeductions ? t.DeductionTypeLunch : _category.AllowanceSettings.LunchDeductionTypes[0].Type
                };
                tilLunch.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);

                if (!_hasLunchDeductions)
                {
                    tilLunch.Visibility = ViewStates.Gone;
                }
                else if (onlyBaseOnePeriodActive || _invertedCheckboxes && !onlyBaseOnePeriodActive)
                {
                    tilLunch.Visibility = ViewStates.Gone;
                }
                else if (!lunch.Checked)
                {
                    tilLunch.Visibility = ViewStates.Invisible;
                }

                if (_hasLunchDeductions)
                {
                    var deductionTypeLunchString = StringResourceAccessor.GetString(t.DeductionTypeLunch);

                    if (deductionTypeLunchString == null)
                    {
                        deductionTypeLunchString = t.DeductionTypeLunch;
                    }

                    // Despite its name, firstBreakfastString holds the label of the first lunch
                    // type here, or its raw code.
                    var firstBreakfastString = StringResourceAccessor.GetString(_category.AllowanceSettings.LunchDeductionTypes[0].Type);

                    if (firstBreakfastString == null)
                    {
                        firstBreakfastString = _category.AllowanceSettings.LunchDeductionTypes[0].Type;
                    }


                    tilLunch.EditText.Text = t.DeductionTypeLunch != null ? (t.DeductionTypeLunch != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() ? deductionTypeLunchString : firstBreakfastString) : "";
                    // The lunch popup works like the breakfast one, but writes DeductionTypeLunch
                    // and the lunch value remembered in the Tag.
                    tilLunch.EditText.Click += (sender, e) =>
                    {
                        Helpers.HideSoftKeyboard(this);
                        SetupDeductionMenu(tilLunch, _category.AllowanceSettings.LunchDeductionTypes, (sender2, e2) =>
                        {
                            _isDirty = true;
                            var selectedType = _category.AllowanceSettings.LunchDeductionTypes.Find(ded => ded.SortOrder == e2.Item.ItemId);

                            var str = StringResourceAccessor.GetString(selectedType.Type);
                            tilLunch.EditText.Text = str;
                            ((DeductionHolder)tilLunch.Tag).deductionTypeLunchPrev = ((DeductionHolder)tilLunch.Tag).TravelDeduction.DeductionTypeLunch = selectedType.Type;
                        });
                    };
                }

                tilLunch.EditText.Focusable = false;

                var tilDinner = cv.FindViewById<TextInputLayout>(Resource.Id.tilDinner);
                tilDinner.Hint = StringResourceAccessor.GetString("DINNER");
                tilDinner.Enabled = !_readonly;
                tilDinner.EditText.InputType = Android.Text.InputTypes.Null;
                tilDinner.EditText.Text = t.DeductionTypeDinner != null ? StringResourceAccessor.GetString(t.DeductionTypeDinner) : "";
                // The dinner field mirrors lunch: same remembered-type rule, and it also always
                // starts Gone in inverted mode.
                tilDinner.Tag = new DeductionHolder()
                {
                    TravelDeduction = t,
                    deductionTypeDinnerPrev = t.DeductionTypeDinner != null && t.DeductionTypeDinner != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() || !_hasDinnerDeductions ? t.DeductionTypeDinner : _category.AllowanceSettings.DinnerDeductionTypes[0].Type
                };
                tilDinner.LayoutParameters = new LinearLayout.LayoutParams(_tilWidth, LinearLayout.LayoutParams.WrapContent);

                if (!_hasDinnerDeductions)
                {
                    tilDinner.Visibility = ViewStates.Gone;
                }
                else if (onlyBaseOnePeriodActive || _invertedCheckboxes && !onlyBaseOnePeriodActive)
                {
                    tilDinner.Visibility = ViewStates.Gone;
                }
                else if (!dinner.Checked)
                {
                    tilDinner.Visibility = ViewStates.Invisible;
                }

                if (_hasDinnerDeductions)
                {
                    var deductionTypeDinnerString = StringResourceAccessor.GetString(t.DeductionTypeDinner);

                    if (deductionTypeDinnerString == null)
                    {
                        deductionTypeDinnerString = t.DeductionTypeDinner;
                    }

                    // Despite its name, firstBreakfastString holds the first dinner type's label,
                    // or its raw code.
                    var firstBreakfastString = StringResourceAccessor.GetString(_category.AllowanceSettings.DinnerDeductionTypes[0].Type);

                    if (firstBreakfastString == null)
                    {
                        firstBreakfastString = _category.AllowanceSettings.DinnerDeductionTypes[0].Type;
                    }

                    tilDinner.EditText.Text = t.DeductionTypeDinner != null ? (t.DeductionTypeDinner != com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString() ? deductionTypeDinnerString : firstBreakfastString) : "";
                    // The dinner popup writes DeductionTypeDinner and the dinner value remembered
                    // in the Tag, matching the selected item by SortOrder.
                    tilDinner.EditText.Click += (sender, e) =>
                    {
                        Helpers.HideSoftKeyboard(this);
                        SetupDeductionMenu(tilDinner, _category.AllowanceSettings.DinnerDeductionTypes, (sender2, e2) =>
                        {
                            _isDirty = true;
                            var selectedType = _category.AllowanceSettings.DinnerDeductionTypes.Find(ded => ded.SortOrder == e2.Item.ItemId);

                            var str = StringResourceAccessor.GetString(selectedType.Type);
                            tilDinner.EditText.Text = str;
                            ((DeductionHolder)tilDinner.Tag).deductionTypeDinnerPrev = ((DeductionHolder)tilDinner.Tag).TravelDeduction.DeductionTypeDinner = selectedType.Type;
                        });
                    };
                }

                tilDinner.EditText.Focusable = false;

                ((DeductionHolder)breakFast.Tag).tilBreakFast = tilBreakfast;
                ((DeductionHolder)breakFast.Tag).tilLunch = tilLunch;
                ((DeductionHolder)breakFast.Tag).tilDinner = tilDinner;
                ((DeductionHolder)breakFast.Tag).cbLunch = lunch;
                ((DeductionHolder)breakFast.Tag).cbDinner = dinner;

                ((DeductionHolder)lunch.Tag).tilBreakFast = tilBreakfast;
                ((DeductionHolder)lunch.Tag).tilLunch = tilLunch;
                ((DeductionHolder)lunch.Tag).tilDinner = tilDinner;
                ((DeductionHolder)lunch.Tag).cbBreakFast = breakFast;
                ((DeductionHolder)lunch.Tag).cbDinner = dinner;

                ((DeductionHolder)dinner.Tag).tilBreakFast = tilBreakfast;
                ((DeductionHolder)dinner.Tag).tilLunch = tilLunch;
                ((DeductionHolder)dinner.Tag).tilDinner = tilDinner;
                ((DeductionHolder)dinner.Tag).cbBreakFast = breakFast;
                ((DeductionHolder)dinner.Tag).cbLunch = lunch;

                // The inflated entry goes inside the card, and the card is appended to the root
                // after the info text and the earlier periods.
                card.AddView(cv);
                _root.AddView(card);

                // Accommodation checkbox cards are used only when no accommodation types are
                // configured. They also need the category's accommodation deduction enabled. The
                // last period gets one only with _showAccommodationForLastPeriod. For example,
                // three periods with that setting off give two accommodation cards, after the
                // first and second periods.
                if (!_hasAccommodationTypes)
                {
                    if (last == false || ((last == true) && _showAccommodationForLastPeriod))
                    {
                        if (_category.AllowanceSettings.UseAccommodationDeduction)
                        {
                            // The card covers dateFrom up to date, which the step above advanced
                            // by one day for DAYS and 24HOURS.
                            var overnightLayout = CreateAccommodationCard((DateTime)dateFrom, date);

                            if (overnightLayout != null)
                            {
                                _root.AddView(overnightLayout);

                                var divider = new LinearLayout(this)
                                {
                                    Orientation = Orientation.Horizontal,
                                    LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(2, this)),
                                };

                                divider.SetBackgroundColor(Application.TheApplication.ApplicationColor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a card holding one checkbox for the night that starts on dateFrom. The box starts
        /// checked when GetAccommodation finds no record for that day. Its AccommodationHolder
        /// keeps both dates, so OnClick can create a record later. The result is a new
        /// RelativeLayout wrapping the card.
        /// </summary>
        internal RelativeLayout CreateAccommodationCard(DateTime dateFrom, DateTime dateTo)
        {
            var relativeLayout = new RelativeLayout(this);

            var card = new CardView(this);

            // The 10 dp left margin indents accommodation cards from the period cards.
            var overnightLP = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            ((ViewGroup.MarginLayoutParams)overnightLP).SetMargins((int)ScreenMetrics.DpToPixels(10, this), 0, 0, 0);
            ((View)card).LayoutParameters = overnightLP;

            card.CardElevation = ScreenMetrics.DpToPixels(3f, this);
            if (!Helpers.IsDarkMode())
            {
                card.SetCardBackgroundColor((int)Android.Graphics.Color.ParseColor("#FFFFFF"));
            }
            else
            {
                card.SetCardBackgroundColor((int)Android.Graphics.Color.ParseColor("#000000"));
            }
            card.Radius = ScreenMetrics.DpToPixels(2, this);
            card.UseCompatPadding = true;

            var hsv = new LinearLayout(this);

            var checklp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            checklp.SetMargins(0, (int)ScreenMetrics.DpToPixels(5, this), 0, (int)ScreenMetrics.DpToPixels(5, this));

            var paidByCompany = new CheckBox(this);

            paidByCompany.LayoutParameters = checklp;

            // Limiting the checkbox text to one line keeps the accommodation card to a single row.
            paidByCompany.SetLines(1);

            paidByCompany.Tag = new AccommodationHolder
            {
                TravelAccommodation = GetAccommodation(dateFrom, dateTo),
                FromDate = dateFrom,
                ToDate = dateTo,
            };
            paidByCompany.Enabled = !_readonly;
            paidByCompany.Text = StringResourceAccessor.GetString("ACCOMMODATION") + " ";
            paidByCompany.SetOnClickListener(GetCheckBoxListener());
            // Checked means no record exists for this night. Unchecking creates one in OnClick,
            // and checking again removes it or marks it for deletion.
            paidByCompany.Checked = (paidByCompany.Tag as AccommodationHolder).TravelAccommodation == null;
            hsv.AddView(paidByCompany);

            card.AddView(hsv);

            relativeLayout.AddView(card);

            // This uses the same API 23 guarded accent tint as the meal checkboxes, and an
            // unparsable color is ignored.
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                if (_organization != null && _organization.AccentColor != null)
                    try
                    {
                        paidByCompany.ButtonDrawable.SetColorFilter(Android.Graphics.Color.ParseColor(_organization.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                    }
                    catch
                    {
                    }
            }

            return relativeLayout;
        }

        /// <summary>
        /// Builds a popup with one item per breakfast type, using SortOrder as both item id and
        /// order. The click handler relies on that id to find the type again. A type without a
        /// localized string is listed under its raw code. The caller's callback is attached before
        /// the popup is shown.
        /// </summary>
        private void SetupDeductionMenu(Android.Views.View anchorView, List<com.torrolix.mobile.core.BL.BreakfastDeductionType> types, System.EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
        {
            var popup = new PopupMenu(this, anchorView);

            var groupId = 0;

            foreach (var type in types)
            {
                var title = StringResourceAccessor.GetString(type.Type);

                if (title == null)
                {
                    title = type.Type;
                }
                
                popup.Menu.Add(groupId, type.SortOrder, type.SortOrder, title);
            }

            popup.MenuItemClick += callback;

            popup.Show();
        }

        /// <summary>
        /// This is the lunch-type version of the popup builder. Ids and order come from SortOrder,
        /// and titles fall back to the raw type code.
        /// </summary>
        private void SetupDeductionMenu(Android.Views.View anchorView, List<com.torrolix.mobile.core.BL.LunchDeductionType> types, System.EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
        {
            var popup = new PopupMenu(this, anchorView);

            var groupId = 0;

            foreach (var type in types)
            {
                var title = StringResourceAccessor.GetString(type.Type);

                if (title == null)
                {
                    title = type.Type;
                }
                
                popup.Menu.Add(groupId, type.SortOrder, type.SortOrder, title);
            }

            popup.MenuItemClick += callback;

            popup.Show();
        }

        /// <summary>
        /// This is the dinner-type version of the popup builder, with the same SortOrder ids and
        /// raw-code title fallback.
        /// </summary>
        private void SetupDeductionMenu(Android.Views.View anchorView, List<com.torrolix.mobile.core.BL.DinnerDeductionType> types, System.EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
        {
            var popup = new PopupMenu(this, anchorView);

            var groupId = 0;

            foreach (var type in types)
            {
                var title = StringResourceAccessor.GetString(type.Type);

                if (title == null)
                {
                    title = type.Type;
                }
                
                popup.Menu.Add(groupId, type.SortOrder, type.SortOrder, title);
            }

            popup.MenuItemClick += callback;

            popup.Show();
        }

        /// <summary>
        /// Shows the fixed menu_deductions menu instead of a configured list, and retitles its
        /// items from localized DeductionType names. The DEDUCTION_TYPE_KOST_INGAR item is hidden
        /// unless breakfast is true.
        /// </summary>
        private void SetupDeductionMenu(bool breakfast, Android.Views.View anchorView, System.EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
        {
            var popup = new PopupMenu(this, anchorView);

            popup.Inflate(Resource.Menu.menu_deductions);
            var item = popup.Menu.FindItem(Resource.Id.ACCOMMODATION_PAID_BY_SELF);

            item = popup.Menu.FindItem(Resource.Id.DEDUCTION_TYPE_VERKSAMHETSKOST);
            item.SetTitle(StringResourceAccessor.GetString(com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.FOOD_IN_REPRESENTATION.ToString()));

            item = popup.Menu.FindItem(Resource.Id.DEDUCTION_TYPE_KOST_INGAR);
            if (!breakfast)
            {
                item.SetVisible(false);
            }
            item.SetTitle(StringResourceAccessor.GetString(com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.FOOD_IN_TICKET.ToString()));

            item = popup.Menu.FindItem(Resource.Id.DEDUCTION_TYPE_KOST_HOTEL_INGAR);
            item.SetTitle(StringResourceAccessor.GetString(com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.BREAKFAST_IN_HOTEL.ToString()));

            item = popup.Menu.FindItem(Resource.Id.DEDUCTION_TYPE_KOST_FRUKOST_LUNCH_MIDDAG);
            item.SetTitle(StringResourceAccessor.GetString(com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.FOOD_BENEFITS.ToString()));

            popup.MenuItemClick += callback;

            popup.Show();
        }

        /// <summary>
        /// Shows the fixed menu_accomodation menu with the company-paid item retitled from the
        /// PAID_BY_COMPANY string, then attaches the caller's callback.
        /// </summary>
        private void SetupAccomodationMenu(Android.Views.View anchorView, System.EventHandler<PopupMenu.MenuItemClickEventArgs> callback)
        {
            var popup = new PopupMenu(this, anchorView);


            popup.Inflate(Resource.Menu.menu_accomodation);

            var item = popup.Menu.FindItem(Resource.Id.ACCOMMODATION_PAID_BY_SELF);

            item = popup.Menu.FindItem(Resource.Id.ACCOMMODATION_PAID_BY_COMPANY);
            item.SetTitle(StringResourceAccessor.GetString("PAID_BY_COMPANY"));

            popup.MenuItemClick += callback;

            popup.Show();
        }

        /// <summary>
        /// In read-only mode no listener is attached, so taps on the checkboxes do nothing. The
        /// mode is read when each view is built, so later changes to _readonly do not rewire
        /// existing checkboxes.
        /// </summary>
        private Android.Views.View.IOnClickListener GetCheckBoxListener()
        {
            if (_readonly == true)
            {
                return null;
            }

            return this;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The up button goes through OnBackPressed, so unsaved changes get the same
                // confirmation there.
                case global::Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
                case Resource.Id.yes:
                    var menuItem = _menu.FindItem(Resource.Id.yes);

                    // In read-only mode this tap swaps in the edit icon and clears _readonly. Only
                    // the flag and icon change here; views built in OnCreate keep the Enabled
                    // state and listener they were given then.
                    if (_readonly == true)
                    {
                        menuItem.SetIcon(Resource.Drawable.icons_edit);
                    }
                    else
                    {
                        menuItem.SetIcon(Resource.Drawable.EditIconWhite);

                        // In edit mode the tap saves the working lists, reports Result.Ok and
                        // closes the screen.
                        Save();
                        SetResult(Result.Ok);

                        Finish();
                        return true;
                    }

                    _readonly = !_readonly;

                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        public override void OnBackPressed()
        {
            // After any edit, leaving asks for confirmation. Only an OK answer finishes with
            // Result.Canceled, and the working lists are not handed back.
            if (_isDirty)
            {
                var dialogHelper = new DialogHelper(this.SupportFragmentManager, this);

                dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
                            StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"),
                    (result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            SetResult(Result.Canceled);
                            Finish();
                        }
                    });
            }
            else
            {
                // Without edits, the default back behavior closes the activity without setting a
                // result here.
                base.OnBackPressed();
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // With _stayReadonly no menu is inflated and _menu stays null, so the yes item cannot
            // be selected.
            if (!_stayReadonly)
            {
                _menu = menu;

                var inflater = new MenuInflater(this);
                inflater.Inflate(Resource.Menu.vehicle_detail_menu, menu);

                // An editable screen shows the save icon on the yes item from the start.
                if (!_readonly)
                {
                    _menu.FindItem(Resource.Id.yes).SetIcon(Resource.Drawable.icons_save);
                }
            }
            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Handles every meal and accommodation checkbox. The Tag type decides the path: a
        /// DeductionHolder for meals, an AccommodationHolder for nights. Any checkbox change marks
        /// the screen dirty.
        /// </summary>
        public void OnClick(Android.Views.View v)
        {
            var holder = v.Tag as DeductionHolder;

            if (holder != null)
            {
                bool onlyBaseOnePeriodActive = false;

                _isDirty = true;

                if (v.Id == Resource.Id.cbBreakFast)
                {
                    // The meal flag is the box state, negated in inverted mode. For example,
                    // unticking the breakfast box in inverted mode sets Breakfast to true.
                    holder.TravelDeduction.Breakfast = _invertedCheckboxes ? !((CheckBox)(v as CheckBox)).Checked : ((CheckBox)(v as CheckBox)).Checked;

                    if (_hasBreakfastDeductions)
                    {

                        if (holder.TravelDeduction.Breakfast == true)
                        {
                            ((CheckBox)(v as CheckBox)).Text = "";
                            // When the meal becomes flagged, the type remembered in the field's
                            // Tag is restored and the field is shown. Sibling fields that were
                            // Gone become Invisible so the three columns line up again.
                            holder.TravelDeduction.DeductionTypeBreakfast = ((DeductionHolder)holder.tilBreakFast.Tag).deductionTypeBreakfastPrev;
                            holder.tilBreakFast.Visibility = ViewStates.Visible;
                            holder.tilBreakFast.EditText.Text = StringResourceAccessor.GetString(holder.TravelDeduction.DeductionTypeBreakfast);

                            if (holder.tilLunch.Visibility == ViewStates.Gone)
                                holder.tilLunch.Visibility = ViewStates.Invisible;
                            if (holder.tilDinner.Visibility == ViewStates.Gone)
                                holder.tilDinner.Visibility = ViewStates.Invisible;
                        }
                        else
                        {
                            ((CheckBox)(v as CheckBox)).Text = StringResourceAccessor.GetString("BREAKFAST");
                            holder.tilBreakFast.Visibility = ViewStates.Invisible;
                            // When breakfast becomes unflagged, the type is stored as
                            // PAID_YOURSELF and the field is hidden. The all-off check reads the
                            // boxes themselves. In inverted mode this branch runs with the box
                            // checked, so the result stays false.
                            onlyBaseOnePeriodActive = !((CheckBox)(v as CheckBox)).Checked && !((CheckBox)holder.cbLunch).Checked && !((CheckBox)holder.cbDinner).Checked;
                            holder.TravelDeduction.DeductionTypeBreakfast = com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
                        }
                    }
                    else
                        if (holder.TravelDeduction.Breakfast == true)
                            holder.TravelDeduction.DeductionTypeBreakfast = null;
                }
                else if (v.Id == Resource.Id.cbLunch)
                {
                    holder.TravelDeduction.Lunch = _invertedCheckboxes ? !((CheckBox)(v as CheckBox)).Checked : ((CheckBox)(v as CheckBox)).Checked;

                    if (_hasLunchDeductions)
                    {
                        if (holder.TravelDeduction.Lunch == true)
                        {
                            ((CheckBox)(v as CheckBox)).Text = "";
                            // Lunch follows the breakfast rules: restore the remembered type and
                            // show the field when flagged, and store PAID_YOURSELF and hide the
                            // field when unflagged.
                            holder.TravelDeduction.DeductionTypeLunch = ((DeductionHolder)holder.tilLunch.Tag).deductionTypeLunchPrev;
                            holder.tilLunch.Visibility = ViewStates.Visible;
                            holder.tilLunch.EditText.Text = StringResourceAccessor.GetString(holder.TravelDeduction.DeductionTypeLunch);

                            if (holder.tilBreakFast.Visibility == ViewStates.Gone)
                                holder.tilBreakFast.Visibility = ViewStates.Invisible;
                            if (holder.tilDinner.Visibility == ViewStates.Gone)
                                holder.tilDinner.Visibility = ViewStates.Invisible;
                        }
                        else
                        {
                            ((CheckBox)(v as CheckBox)).Text = StringResourceAccessor.GetString("LUNCH");
                            holder.tilLunch.Visibility = ViewStates.Invisible;
                            // The all-off check for lunch reads the lunch, breakfast and dinner
                            // boxes directly.
                            onlyBaseOnePeriodActive = !((CheckBox)(v as CheckBox)).Checked && !((CheckBox)holder.cbBreakFast).Checked && !((CheckBox)holder.cbDinner).Checked;
                            holder.TravelDeduction.DeductionTypeLunch = com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
                        }
                    }
                    else
                        if (holder.TravelDeduction.Lunch == true)
                        holder.TravelDeduction.DeductionTypeLunch = null;
                }
                else if (v.Id == Resource.Id.cbDinner)
                {
                    // Dinner uses the same flag inversion and type handling as breakfast and
                    // lunch.
                    holder.TravelDeduction.Dinner = _invertedCheckboxes ? !((CheckBox)(v as CheckBox)).Checked : ((CheckBox)(v as CheckBox)).Checked;

                    if (_hasDinnerDeductions)
                    {
                        if (holder.TravelDeduction.Dinner == true)
                        {
                            ((CheckBox)(v as CheckBox)).Text = "";
                            holder.TravelDeduction.DeductionTypeDinner = ((DeductionHolder)holder.tilDinner.Tag).deductionTypeDinnerPrev;
                            holder.tilDinner.Visibility = ViewStates.Visible;
                            holder.tilDinner.EditText.Text = StringResourceAccessor.GetString(holder.TravelDeduction.DeductionTypeDinner);

                            if (holder.tilBreakFast.Visibility == ViewStates.Gone)
                                holder.tilBreakFast.Visibility = ViewStates.Invisible;
                            if (holder.tilLunch.Visibility == ViewStates.Gone)
                                holder.tilLunch.Visibility = ViewStates.Invisible;
                        }
                        else
                        {
                            ((CheckBox)(v as CheckBox)).Text = StringResourceAccessor.GetString("DINNER");
                            holder.tilDinner.Visibility = ViewStates.Invisible;
                            onlyBaseOnePeriodActive = !((CheckBox)(v as CheckBox)).Checked && !((CheckBox)holder.cbBreakFast).Checked && !((CheckBox)holder.cbLunch).Checked;
                            holder.TravelDeduction.DeductionTypeDinner = com.torrolix.mobile.core.BL.TravelDeduction.DeductionType.PAID_YOURSELF.ToString();
                        }
                    }
                    else
                        if (holder.TravelDeduction.Dinner == true)
                        holder.TravelDeduction.DeductionTypeDinner = null;
                }

                // When all three boxes end up unchecked in normal mode, every type field on the
                // card collapses to Gone. For example, unticking the last ticked meal hides all
                // three fields.
                if (onlyBaseOnePeriodActive)
                {
                    holder.tilBreakFast.Visibility = ViewStates.Gone;
                    holder.tilLunch.Visibility = ViewStates.Gone;
                    holder.tilDinner.Visibility = ViewStates.Gone;
                }
            }
            else
            {
                var holderAccommodation = v.Tag as AccommodationHolder;

                if (holderAccommodation != null)
                {
                    // With no record, only unchecking acts: it creates a record for the night and
                    // adds it to the working list.
                    if (holderAccommodation.TravelAccommodation == null)
                    {
                        if (!((CheckBox)(v as CheckBox)).Checked)
                        {
                            holderAccommodation.TravelAccommodation = new com.torrolix.mobile.core.BL.TravelAccomodation();
                            // Both ends are rebuilt as midnight on the holder's calendar day and
                            // tagged as UTC, dropping any time of day.
                            holderAccommodation.TravelAccommodation.FromDate = new DateTime(holderAccommodation.FromDate.Value.Year, holderAccommodation.FromDate.Value.Month, holderAccommodation.FromDate.Value.Day, 0, 0, 0, 0, DateTimeKind.Utc);
                            holderAccommodation.TravelAccommodation.ToDate = new DateTime(holderAccommodation.ToDate.Year, holderAccommodation.ToDate.Month, holderAccommodation.ToDate.Day, 0, 0, 0, 0, DateTimeKind.Utc);

                            _accommodations.Add(holderAccommodation.TravelAccommodation);
                        }
                    }
                    else
                    {
                        if (((CheckBox)(v as CheckBox)).Checked)
                        {
                            // A record without an Id is dropped from the list outright. A record
                            // with an Id is kept and flagged Delete instead.
                            if (string.IsNullOrEmpty(holderAccommodation.TravelAccommodation.Id))
                            {
                                _accommodations.Remove(holderAccommodation.TravelAccommodation);

                                holderAccommodation.TravelAccommodation = null;
                            }
                            else
                            {
                                holderAccommodation.TravelAccommodation.Delete = true;
                            }
                        }
                        else
                        {
                            // Unchecking a record that was marked for deletion clears the mark, so
                            // toggling twice leaves it as before.
                            holderAccommodation.TravelAccommodation.Delete = false;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns the first working record whose FromDate, in local time, falls on the same day of
        /// the year as dateFrom, or null. Only the day of year is compared.
        /// </summary>
        private com.torrolix.mobile.core.BL.TravelAccomodation GetAccommodation(DateTime dateFrom, DateTime dateTo)
        {
            return _accommodations.FirstOrDefault(d => d.FromDate.Value.ToLocalTime().DayOfYear == dateFrom.DayOfYear);
        }

        /// <summary>
        /// Builds a new list holding each deduction's Clone(), in the same order, so positions
        /// still match the periods.
        /// </summary>
        private List<com.torrolix.mobile.core.BL.TravelDeduction> Clone(List<com.torrolix.mobile.core.BL.TravelDeduction> deductions)
        {
            var l = new List<com.torrolix.mobile.core.BL.TravelDeduction>();

            foreach (var d in deductions)
            {
                l.Add(d.Clone());
            }

            return l;
        }

        /// <summary>
        /// Builds a new list holding each accommodation's Clone(), in the same order.
        /// </summary>
        private List<com.torrolix.mobile.core.BL.TravelAccomodation> Clone(List<com.torrolix.mobile.core.BL.TravelAccomodation> accommodations)
        {
            var l = new List<com.torrolix.mobile.core.BL.TravelAccomodation>();

            foreach (var d in accommodations)
            {
                l.Add(d.Clone());
            }

            return l;
        }

        /// <summary>
        /// Assigns the working lists themselves to the application, replacing its previous lists,
        /// after logging how many deductions are returned.
        /// </summary>
        private void Save()
        {
            com.torrolix.mobile.core.Utilities.WriteLine("{0} number of deductions returned", _dedutions.Count);
            Application.TheApplication.TravelDedutions = _dedutions;

            Application.TheApplication.TravelAccommodations = _accommodations;
        }
    }
}

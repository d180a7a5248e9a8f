/*
 * Models a subsistence-allowance verification. It is a chain of TravelSpecification legs plus
 * accommodations, deductions and custom field values, read from JSON and stored as SQLite child
 * rows. Display values come from the first leg's Date1 and the last leg's Date2. AllowanceValid
 * checks each leg's dates against the visibility rules in AccountingSettings. AddDeductions splits
 * the trip into periods with GetPeriods, which labels them through SetLabel, and turns each period
 * into a TravelDeduction preloaded from the category's start, continuous or end settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using SQLiteNetExtensions.Attributes;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class TravelExpenseVerification : BusinessEntityBase, IVerification, IJintCustomFieldValueContract
    {
        /// <summary>
        /// ClassType is preset here, and a classType value in incoming JSON replaces it during
        /// deserialization.
        /// </summary>
        public TravelExpenseVerification()
        {
            ClassType = VerificationType.SUBSISTENCE_ALLOWANCE;
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set; }

        [JsonProperty("amount")]
        public double? Amount { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("accommodationType")]
        public string AccommodationType { get; set; }

        /// <summary>
        /// Date stored on specification
        /// </summary>
        public DateTime? Date
        {
            // Returns the first leg's Date1, which may itself be null. With no legs or a null list
            // it falls back to the current local time. The setter discards values, so Date can
            // only change through Specifications[0].Date1.
            get
            {
                if (Specifications != null && Specifications.Count > 0)
                {
                    return Specifications[0].Date1;
                }

                return DateTime.Now;
            }
            set {}
        }

        [JsonIgnore]
        public string AmountFormatted
        {
            get
            {
                // Counts calendar days from the first leg's Date1 to the last leg's Date2
                // inclusive, ignoring the time of day. For example, Date1 on day 1 at 22:00 and
                // Date2 on day 3 at 06:00 give 3. A null or empty list or a null date throws, and
                // the catch then returns an empty string.
                try
                {
                    DateTime start = Specifications[0].Date1.Value;
                    DateTime end = Specifications[Specifications.Count - 1].Date2.Value;
                    int count = 0;
                    for (DateTime date = start.Date; date <= end.Date; date = date.AddDays(1))
                    {
                        count++;
                    }

                    // The getter also writes Days, keeping the count only when there are at least
                    // two legs. A single leg yields 0 even though count is 1.
                    Days = Specifications != null && Specifications.Count > 1 ? count : 0;

                    // A Days value of 0 or above 1 uses the DAYS resource, and exactly 1 uses DAY.
                    // The dash appears only when Title is set: 3 days with Title "Trip" gives "3",
                    // the DAYS text, "- Trip". A null Title leaves two trailing spaces.
                    return string.Format("{0} {1} {2} {3}", Days, StringResourceAccessor.GetString((Days > 1 || Days == 0) ? "DAYS" : "DAY"), Title != null ? "-" : "", Title ?? "");
                }
                catch
                {
                    return "";
                }
            }
            set {}
        }

        /// <summary>
        /// Also overwritten as a side effect whenever AmountFormatted is read.
        /// </summary>
        [JsonProperty("days")]
        public int Days { get; set; }

        /// <summary>
        /// Ordered legs. Index 0 supplies the trip start and the last index the trip end for Date,
        /// AmountFormatted and GetPeriods.
        /// </summary>
        [JsonProperty("specifications")]
        [OneToMany]
        public List<TravelSpecification> Specifications { get; set; }

        [JsonProperty("accommodations")]
        [OneToMany]
        public List<TravelAccomodation> Accomodations { get; set; }

        /// <summary>
        /// AddDeductions appends to this list, so it must be non-null before that call.
        /// </summary>
        [JsonProperty("deductions")]
        [OneToMany]
        public List<TravelDeduction> Deductions { get; set; }

        /// <summary>
        /// Links the row to its ExpenseRecord in SQLite and is left out of JSON.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        /// <summary>
        /// List of custom fields with values attached to entity.
        /// </summary>
        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }

        /// <summary>
        /// Stops at the first leg whose dates fail SpecificationIsValid or whose CountryId is null
        /// or empty. An empty list passes, while a null list throws in the foreach.
        /// </summary>
        public bool AllowanceValid(AccountingSettings settings)
        {
            bool valid = true;

            foreach (TravelSpecification spec in Specifications)
            {
                if (!SpecificationIsValid(spec, settings))
                {
                    valid = false;
                    break;
                }

                if (string.IsNullOrEmpty(spec.CountryId))
                {
                    valid = false;
                    break;
                }
            }

            return valid;
        }

        public bool SpecificationIsValid(TravelSpecification spec, AccountingSettings settings)
        {
            bool valid = true;

            // The leg kind picks which pair of settings applies, checked in start, continuous, end
            // order. A leg with none of these flags is valid. Date2 is checked only after Date1
            // passes.
            if (spec.IsTravelStart)
            {
                valid = GetSpecificationValidity(spec, spec.Date1, settings.InternationalStartDate1Type, spec.Date1Enabled);
                if (valid)
                {
                    valid = GetSpecificationValidity(spec, spec.Date2, settings.InternationalStartDate2Type, spec.Date2Enabled);
                }
            }
            else if (spec.IsTravelContinuous)
            {
                valid = GetSpecificationValidity(spec, spec.Date1, settings.InternationalContinuousDate1Type, spec.Date1Enabled);
                if (valid)
                {
                    valid = GetSpecificationValidity(spec, spec.Date2, settings.InternationalContinuousDate2Type, spec.Date2Enabled);
                }
            }
            else if (spec.IsTravelEnd)
            {
                valid = GetSpecificationValidity(spec, spec.Date1, settings.InternationalEndDate1Type, spec.Date1Enabled);
                if (valid)
                {
                    valid = GetSpecificationValidity(spec, spec.Date2, settings.InternationalEndDate2Type, spec.Date2Enabled);
                }
            }

            return valid;
        }

        public bool GetSpecificationValidity(TravelSpecification spec, DateTime? date, string visibilityType, bool isEnabled)
        {
            // A date counts as missing when it is null or DateTime.MinValue. A missing date fails
            // only when the setting is "ON", or "SELECTABLE" with the date enabled. Any other
            // setting, including null, accepts it, and a present date always passes.
            if (!date.HasValue || date.Value == DateTime.MinValue)
            {
                if (visibilityType == "ON" || (visibilityType == "SELECTABLE" && isEnabled))
                {
                    return false;
                }
            }
            return true;
        }

        public void AddDeductions(ExpenseCategory category)
        {
            // With fewer than two legs, or a missing start or end date, GetPeriods returns an
            // empty list and nothing is added.
            List<Period> periods = GetPeriods(category);
            for (int i = 0; i < periods.Count; i++)
            {
                Period period  = periods[i];
                TravelDeduction dedcution = new TravelDeduction();
                // Each deduction is dated at UTC midnight of its period's start day, dropping the
                // time of day that 24HOURS periods carry.
                dedcution.Date = new DateTime(period.Date1.Year, period.Date1.Month, period.Date1.Day, 0, 0, 0, DateTimeKind.Utc);
                dedcution.Label = period.Label;

                // The first period takes the Start settings, the last takes the End settings and
                // every period between takes the Continuous ones. A single period matches i == 0
                // first, so it gets Start and never End.
                if (i == 0)
                {
                    dedcution.Breakfast = category.AllowanceSettings.BreakfastDeductionTypeStartChecked;
                    dedcution.DeductionTypeBreakfast = category.AllowanceSettings.BreakfastDeductionTypeStartValue;
                    dedcution.Lunch = category.AllowanceSettings.LunchDeductionTypeStartChecked;
                    dedcution.DeductionTypeLunch = category.AllowanceSettings.LunchDeductionTypeStartValue;
                    dedcution.Dinner = category.AllowanceSettings.DinnerDeductionTypeStartChecked;
                    dedcution.DeductionTypeDinner = category.AllowanceSettings.DinnerDeductionTypeStartValue;
                }
                else if (i == periods.Count - 1)
                {
                    dedcution.Breakfast = category.AllowanceSettings.BreakfastDeductionTypeEndChecked;
                    dedcution.DeductionTypeBreakfast = category.AllowanceSettings.BreakfastDeductionTypeEndValue;
                    dedcution.Lunch = category.AllowanceSettings.LunchDeductionTypeEndChecked;
                    dedcution.DeductionTypeLunch = category.AllowanceSettings.LunchDeductionTypeEndValue;
                    dedcution.Dinner = category.AllowanceSettings.DinnerDeductionTypeEndChecked;
                    dedcution.DeductionTypeDinner = category.AllowanceSettings.DinnerDeductionTypeEndValue;
                }
                else
                {
                    dedcution.Breakfast = category.AllowanceSettings.BreakfastDeductionTypeContinuousChecked;
                    dedcution.DeductionTypeBreakfast = category.AllowanceSettings.BreakfastDeductionTypeContinuousValue;
                    dedcution.Lunch = category.AllowanceSettings.LunchDeductionTypeContinuousChecked;
                    dedcution.DeductionTypeLunch = category.AllowanceSettings.LunchDeductionTypeContinuousValue;
                    dedcution.Dinner = category.AllowanceSettings.DinnerDeductionTypeContinuousChecked;
                    dedcution.DeductionTypeDinner = category.AllowanceSettings.DinnerDeductionTypeContinuousValue;
                }

                // Existing entries are kept, so calling AddDeductions twice adds a second full
                // set.
                Deductions.Add(dedcution);
            }
        }

        public List<Period> GetPeriods(ExpenseCategory category)
        {
            List<Period> periods = new List<Period>();
            // Periods need at least two legs, with the start from the first leg's Date1 and the
            // end from the last leg's Date2. Otherwise the empty list is returned.
            if (Specifications != null && Specifications.Count > 1)
            {
                DateTime? start = Specifications[0].Date1;
                DateTime? end = Specifications[Specifications.Count - 1].Date2;

                if (start.HasValue && end.HasValue)
                {
                    periods = new List<Period>();

                    // Any period type other than the exact string "24HOURS" falls through to one
                    // period per calendar day.
                    if (category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS")
                    {
                        // Copies start with UTC kind and drops milliseconds. The comparisons
                        // against end below ignore DateTimeKind.
                        DateTime dt = new DateTime(start.Value.Year, start.Value.Month, start.Value.Day, start.Value.Hour, start.Value.Minute, start.Value.Second, DateTimeKind.Utc);
                        Period period = new Period();
                        period.Date1 = dt;

                        // Each step moves 86340 seconds (24 hours minus one minute) to the
                        // period's last minute, and the next period begins 60 seconds later.
                        // Example: a start on day 1 at 10:00 and an end on day 3 at 15:00 give
                        // three periods. The first runs from day 1 10:00 to day 2 09:59 and the
                        // second from day 2 10:00 to day 3 09:59. The third, day 3 10:00 to 15:00,
                        // comes from the block below.
                        while ((dt = dt.AddSeconds(86400 - 60.0)) <= end)
                        {
                            period.Date2 = dt;
                            SetLabel(period, category);
                            periods.Add(period);

                            period = new Period();
                            period.Date1 = dt.AddSeconds(60);
                            dt = dt.AddSeconds(60.0);
                        }

                        // The loop exits only once dt has passed end, so the open period is closed
                        // at end and appended.
                        if (dt > end)
                        {
                            period.Date2 = end.Value;
                            SetLabel(period, category);
                            periods.Add(period);
                        }
                    }
                    else
                    {
                        // Calendar mode compares whole days. A start on day 1 at 22:00 and an end
                        // on day 3 at 06:00 give a count of 3 and periods for days 1, 2 and 3,
                        // each with Date1 equal to Date2 at UTC midnight. The first day is always
                        // added, even when the count is below 1.
                        DateTime startDate = new DateTime(start.Value.Year, start.Value.Month, start.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                        DateTime endDate = new DateTime(end.Value.Year, end.Value.Month, end.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                        int count = endDate.Subtract(startDate).Days + 1;

                        DateTime dateTime = startDate;
                        Period period = new Period { Date1 = dateTime, Date2 = dateTime };
                        SetLabel(period, category);
                        periods.Add(period);
                        for (int i = 1; i < count; i++)
                        {
                            dateTime = dateTime.AddDays(1.0);
                            period = new Period { Date1 = dateTime, Date2 = dateTime };
                            SetLabel(period, category);
                            periods.Add(period);
                        }
                    }
                }
            }

            return periods;
        }

        public void SetLabel(Period period, ExpenseCategory category)
        {
            // In 24HOURS mode the label reads Date2, so SetLabel must run after Date2 is set, as
            // GetPeriods does. Other modes show only Date1, formatted as a date.
            if (category.AllowanceSettings.TravelDeductionPeriodType == "24HOURS")
            {
                period.Label = StringResourceAccessor.GetString("PERIOD") + ": " + period.Date1.ToString(Utilities.GetShortFormatDateTime()) + " - " + period.Date2.ToString(Utilities.GetShortFormatDateTime());
            }
            else
            {
                period.Label = period.Date1.ToString(Utilities.GetFormatDate());
            }
        }
    }
}

/*
 * Holds an organization's accounting settings for travel deductions and trip date fields, read
 * from a nested JSON document and also stored locally through SQLite.Net. Each property's
 * JsonProperty name is a dotted path into that document, such as
 * travelDeductionBreakfast.defaults.start.checked, so the nested structure lands in flat
 * properties. The four deduction-type lists and the accommodation-type list are one-to-many
 * children whose rows point back through GenericType.AccountingSettingsId. The settings row itself
 * points to an ExpenseCategory through ExpenseCategoryId.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System.Collections.Generic;


namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// The dotted property names below depend on this converter. Newtonsoft's default reading would
    /// treat each dotted name as one literal key, find no match in a nested object, and leave the
    /// properties at their defaults.
    /// </summary>
    [JsonConverter(typeof(JsonPathConverter))]
    public class AccountingSettings : BusinessEntityBase
    {
        /// <summary>
        /// Three date-field modes as strings. The date ...Type properties further down are plain
        /// strings too, so nothing in this class limits them to these three values.
        /// </summary>
        public const string DATE_TYPE_OFF = "OFF";
        public const string DATE_TYPE_ON = "ON";
        public const string DATE_TYPE_SELECTABLE = "SELECTABLE";

        /// <summary>
        /// String values for the deduction period type. TravelDeductionPeriodType is a plain
        /// string, and this class does not restrict it to either one.
        /// </summary>
        public const string TRAVEL_DEDUCTION_PERIOD_TYPE_DAYS = "DAYS";
        public const string TRAVEL_DEDUCTION_PERIOD_TYPE_24HOURS = "24HOURS";

        /// <summary>
        /// SQLiteNetExtensions fills and saves this list through AccommodationType rows whose
        /// inherited AccountingSettingsId matches this row. The JSON array arrives under
        /// accommodationTypes.
        /// </summary>
        [JsonProperty("accommodationTypes")]
        [OneToMany]
        public List<AccommodationType> AccommodationTypes { get; set; }

        /// <summary>
        /// The breakfast, lunch and dinner sections share one shape: a list of deduction types,
        /// then a checked flag plus a string value for each of start, continuous and end, then an
        /// active flag.
        /// </summary>
        [JsonProperty("travelDeductionBreakfast.deductionTypes")]
        [OneToMany]
        public List<BreakfastDeductionType> BreakfastDeductionTypes { get; set; }

        [JsonProperty("travelDeductionBreakfast.defaults.start.checked")]
        public bool BreakfastDeductionTypeStartChecked { get; set; }

        /// <summary>
        /// The default value is kept as a string, not as a number or a reference to an item in
        /// BreakfastDeductionTypes, so it is stored exactly as the JSON gives it.
        /// </summary>
        [JsonProperty("travelDeductionBreakfast.defaults.start.value")]
        public string BreakfastDeductionTypeStartValue { get; set; }

        [JsonProperty("travelDeductionBreakfast.defaults.continuous.checked")]
        public bool BreakfastDeductionTypeContinuousChecked { get; set; }

        [JsonProperty("travelDeductionBreakfast.defaults.continuous.value")]
        public string BreakfastDeductionTypeContinuousValue { get; set; }

        [JsonProperty("travelDeductionBreakfast.defaults.end.checked")]
        public bool BreakfastDeductionTypeEndChecked { get; set; }

        [JsonProperty("travelDeductionBreakfast.defaults.end.value")]
        public string BreakfastDeductionTypeEndValue { get; set; }

        /// <summary>
        /// Switch for the whole breakfast section, read from travelDeductionBreakfast.active
        /// alongside the per-part defaults above.
        /// </summary>
        [JsonProperty("travelDeductionBreakfast.active")]
        public bool UseBreakfastDeduction { get; set; }

        [JsonProperty("travelDeductionLunch.deductionTypes")]
        [OneToMany]
        public List<LunchDeductionType> LunchDeductionTypes { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.start.checked")]
        public bool LunchDeductionTypeStartChecked { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.start.value")]
        public string LunchDeductionTypeStartValue { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.continuous.checked")]
        public bool LunchDeductionTypeContinuousChecked { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.continuous.value")]
        public string LunchDeductionTypeContinuousValue { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.end.checked")]
        public bool LunchDeductionTypeEndChecked { get; set; }

        [JsonProperty("travelDeductionLunch.defaults.end.value")]
        public string LunchDeductionTypeEndValue { get; set; }

        [JsonProperty("travelDeductionLunch.active")]
        public bool UseLunchDeduction { get; set; }

        [JsonProperty("travelDeductionDinner.deductionTypes")]
        [OneToMany]
        public List<DinnerDeductionType> DinnerDeductionTypes { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.start.checked")]
        public bool DinnerDeductionTypeStartChecked { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.start.value")]
        public string DinnerDeductionTypeStartValue { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.continuous.checked")]
        public bool DinnerDeductionTypeContinuousChecked { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.continuous.value")]
        public string DinnerDeductionTypeContinuousValue { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.end.checked")]
        public bool DinnerDeductionTypeEndChecked { get; set; }

        [JsonProperty("travelDeductionDinner.defaults.end.value")]
        public string DinnerDeductionTypeEndValue { get; set; }
        [JsonProperty("travelDeductionDinner.active")]
        public bool UseDinnerDeduction { get; set; }

        /// <summary>
        /// The accommodation section differs from the meal sections: its defaults carry only
        /// checked flags with no value strings, and it adds the activeInLastPeriod flag.
        /// </summary>
        [JsonProperty("travelDeductionAccommodation.deductionTypes")]
        [OneToMany]
        public List<AccommodationDeductionType> AccommodationDeductionTypes { get; set; }

        [JsonProperty("travelDeductionAccommodation.defaults.start.checked")]
        public bool AccommodationDeductionTypeStartChecked { get; set; }

        [JsonProperty("travelDeductionAccommodation.defaults.continuous.checked")]
        public bool AccommodationDeductionTypeContinuousChecked { get; set; }

        [JsonProperty("travelDeductionAccommodation.defaults.end.checked")]
        public bool AccommodationDeductionTypeEndChecked { get; set; }

        [JsonProperty("travelDeductionAccommodation.activeInLastPeriod")]
        public bool AccommodationDeductionsActiveInLastPeriod { get; set; }

        [JsonProperty("travelDeductionAccommodation.active")]
        public bool UseAccommodationDeduction { get; set; }

        /// <summary>
        /// Stays null when the JSON lacks travelDeductionPeriodType, which matches neither
        /// TRAVEL_DEDUCTION_PERIOD_TYPE_ constant.
        /// </summary>
        [JsonProperty("travelDeductionPeriodType")]
        public string TravelDeductionPeriodType { get; set; }

        [JsonProperty("homeCountryAsDestination")]
        public bool HomeCountryAsDestination { get; set; }

        // Domestics
        [JsonProperty("specifications.domestic.start.date1.type")]
        public string DomesticStartDate1Type { get; set; }

        /// <summary>
        /// Each date slot is a pair of a type string and a label string, read from sibling keys
        /// under the same date1 or date2 node.
        /// </summary>
        [JsonProperty("specifications.domestic.start.date1.label")]
        public string DomesticStartDate1Label { get; set; }

        [JsonProperty("specifications.domestic.start.date2.type")]
        public string DomesticStartDate2Type { get; set; }

        [JsonProperty("specifications.domestic.start.date2.label")]
        public string DomesticStartDate2Label { get; set; }

        /// <summary>
        /// Domestic specifications cover start and end only. Unlike the international group, they
        /// have no continuous section.
        /// </summary>
        [JsonProperty("specifications.domestic.end.date1.type")]
        public string DomesticEndDate1Type { get; set; }

        [JsonProperty("specifications.domestic.end.date1.label")]
        public string DomesticEndDate1Label { get; set; }

        [JsonProperty("specifications.domestic.end.date2.type")]
        public string DomesticEndDate2Type { get; set; }

        [JsonProperty("specifications.domestic.end.date2.label")]
        public string DomesticEndDate2Label { get; set; }

        // Internationals
        [JsonProperty("specifications.international.start.date1.type")]
        public string InternationalStartDate1Type { get; set; }

        [JsonProperty("specifications.international.start.date1.label")]
        public string InternationalStartDate1Label { get; set; }

        [JsonProperty("specifications.international.start.date2.type")]
        public string InternationalStartDate2Type { get; set; }

        [JsonProperty("specifications.international.start.date2.label")]
        public string InternationalStartDate2Label { get; set; }

        /// <summary>
        /// The continuous group exists only for international specifications, giving them six date
        /// slots against four for domestic.
        /// </summary>
        [JsonProperty("specifications.international.continuous.date1.type")]
        public string InternationalContinuousDate1Type { get; set; }

        [JsonProperty("specifications.international.continuous.date1.label")]
        public string InternationalContinuousDate1Label { get; set; }

        [JsonProperty("specifications.international.continuous.date2.type")]
        public string InternationalContinuousDate2Type { get; set; }

        [JsonProperty("specifications.international.continuous.date2.label")]
        public string InternationalContinuousDate2Label { get; set; }

        [JsonProperty("specifications.international.end.date1.type")]
        public string InternationalEndDate1Type { get; set; }

        [JsonProperty("specifications.international.end.date1.label")]
        public string InternationalEndDate1Label { get; set; }

        [JsonProperty("specifications.international.end.date2.type")]
        public string InternationalEndDate2Type { get; set; }

        [JsonProperty("specifications.international.end.date2.label")]
        public string InternationalEndDate2Label { get; set; }

        [JsonProperty("invertTravelDeductionCheckboxes")]
        public bool InvertTravelDeductionCheckboxes { get; set; }

        /// <summary>
        /// Never read from or written to JSON. It is set locally and ties the stored settings row
        /// to its ExpenseCategory for SQLiteNetExtensions relationships.
        /// </summary>
        [JsonIgnore]
        [ForeignKey (typeof (ExpenseCategory))]
        public int ExpenseCategoryId { get; set; }
    }
}

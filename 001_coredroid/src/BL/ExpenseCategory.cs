/*
 * Maps expense categories between the server's JSON and the app. The server names each category's
 * kind by a class-name string; ExpenseCategoryClassTypeJsonConverter turns that string into an
 * ExpenseCategoryType on read and back into the same string on write, and is attached to
 * CategoryType by attribute. ClassName() and ClassType repeat the same enum-to-string mapping, so
 * the string constants, the enum, both converter methods, ClassName and ClassType must stay in
 * step. CategoryName derives a localized display name from the enum, and the remaining members are
 * accounting settings plus SQLiteNetExtensions relations to car types, custom representation types
 * and allowance settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.SAL;
using System.Resources;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class ExpenseCategoryClassTypeJsonConverter : JsonConverter
    {
        //Needed by the newtonsoft library to work
        public override bool CanConvert(Type objectType)
        {
            // Abstract in JsonConverter, so it must be overridden; returning true for every type
            // leaves the choice of where the converter applies to the attribute that names it.
            return true;
        }

        /// <summary>
        /// Both directions are enabled, so this converter handles reading from the server and
        /// writing back.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Makes it into a full class, since newtonsoft library can't handle automatic conversion of the 
        /// type-attribute in JSON in correct way for Xamarin Android unfortunately.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            //If it's a receipt expense
            if (reader.Value.Equals(ExpenseCategory.REPRESENTATION_EXPENSE_CATEGORY_TYPE))
            {
                // reader.Value is an object, so each check uses object.Equals against a string
                // constant: only an exact, case-sensitive match selects a type, tried in order
                // until one returns. The token value is dereferenced directly, so a non-null token
                // is expected.
                return ExpenseCategoryType.REPRESENTATION;
            }

            //If it's a mileage expense
            if (reader.Value.Equals(ExpenseCategory.MILEAGE_EXPENSE_CATEGORY_TYPE))
            {
                return ExpenseCategoryType.MILEAGE;
            }

            //If it's a other expense
            if (reader.Value.Equals(ExpenseCategory.OTHER_EXPENSE_CATEGORY_TYPE))
            {
                return ExpenseCategoryType.OTHER;
            }

            //If it's a subsistence allowance
            if (reader.Value.Equals(ExpenseCategory.SUBSISTENCE_ALLOWANCE_CATEGORY_TYPE))
            {
                return ExpenseCategoryType.SUBSISTENCE_ALLOWANCE;
            }

            //If it's a benefit allowance
            if (reader.Value.Equals(ExpenseCategory.BENEFIT_CATEGORY_TYPE))
            {
                return ExpenseCategoryType.BENEFIT;
            }

			//If it's a food benefit allowance
			if (reader.Value.Equals(ExpenseCategory.FOOD_BENEFIT_CATEGORY_TYPE))
			{
				// FOOD_BENEFIT and FUEL_BENEFITS each have their own constant, separate from the
				// BENEFIT constant.
				return ExpenseCategoryType.FOOD_BENEFIT;
			}

			// if it's a fuel benefit allowance
			if (reader.Value.Equals(ExpenseCategory.FUEL_BENEFITS_CATEGORY_TYPE))
			{
				// Any other string, including an empty or unknown class name, reaches the fallback
				// and becomes UNDEFINED instead of failing deserialization.
				return ExpenseCategoryType.FUEL_BENEFITS;
			}

			//Fallback
			return ExpenseCategoryType.UNDEFINED;
        }

        /// <summary>
        /// Only used to save things to local data store
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            //If it's a receipt expense
            if (value.Equals(ExpenseCategoryType.REPRESENTATION))
            {
                // value arrives boxed, so Equals compares it with each boxed enum member; a match
                // writes the constant as a JSON string.
                serializer.Serialize(writer, ExpenseCategory.REPRESENTATION_EXPENSE_CATEGORY_TYPE);
                return;
            }

            //If it's a mileage expense
            if (value.Equals(ExpenseCategoryType.MILEAGE))
            {
                serializer.Serialize(writer, ExpenseCategory.MILEAGE_EXPENSE_CATEGORY_TYPE);
                return;
            }

            //If it's a other expense
            if (value.Equals(ExpenseCategoryType.OTHER))
            {
                serializer.Serialize(writer, ExpenseCategory.OTHER_EXPENSE_CATEGORY_TYPE);
                return;
            }

            //If it's a subsistence allowance
            if (value.Equals(ExpenseCategoryType.SUBSISTENCE_ALLOWANCE))
            {
                serializer.Serialize(writer, ExpenseCategory.SUBSISTENCE_ALLOWANCE_CATEGORY_TYPE);
                return;
            }

            //If it's a benefit allowance
            if (value.Equals(ExpenseCategoryType.BENEFIT))
            {
                serializer.Serialize(writer, ExpenseCategory.BENEFIT_CATEGORY_TYPE);
                return;
            }

			//If it's a food benefit allowance
			if (value.Equals(ExpenseCategoryType.FOOD_BENEFIT))
			{
				serializer.Serialize(writer, ExpenseCategory.FOOD_BENEFIT_CATEGORY_TYPE);
				return;
			}

			//If it's a fuel benefit allowance
			if (value.Equals(ExpenseCategoryType.FUEL_BENEFITS))
			{
				// FUEL_BENEFITS is the last match; anything else, UNDEFINED included, falls
				// through to the empty string written below, which ReadJson turns back into
				// UNDEFINED, so a write then read keeps the value.
				serializer.Serialize(writer, ExpenseCategory.FUEL_BENEFITS_CATEGORY_TYPE);
				return;
			}

			//Fallback
			serializer.Serialize(writer, ""); 
        }
    }

    public class ExpenseCategory : BusinessEntityBase, IRemoteObject
    {
        /// <summary>
        /// ReadJson compares incoming text with these constants exactly, so they must match the
        /// server's strings character for character.
        /// </summary>
        public const string REPRESENTATION_EXPENSE_CATEGORY_TYPE = "com.torrolix.economy.accounting.RepresentationExpenseCategory";
        public const string MILEAGE_EXPENSE_CATEGORY_TYPE = "com.torrolix.economy.accounting.MileageExpenseCategory";
        public const string OTHER_EXPENSE_CATEGORY_TYPE = "com.torrolix.economy.accounting.OtherExpenseCategory";
        public const string SUBSISTENCE_ALLOWANCE_CATEGORY_TYPE = "com.torrolix.economy.accounting.SubsistenceAllowanceCategory";
        public const string BENEFIT_CATEGORY_TYPE = "com.torrolix.economy.accounting.CongestionBenefitExpenseCategory";
        public const string FOOD_BENEFIT_CATEGORY_TYPE = "com.torrolix.economy.accounting.FoodBenefitsExpenseCategory";
        public const string FUEL_BENEFITS_CATEGORY_TYPE = "com.torrolix.economy.accounting.FuelBenefitsExpenseCategory";
        /// <summary>
        /// Returned by ClassName and ClassType for any enum value without its own case.
        /// </summary>
        public const string UNDEFINED_EXPENSE_CATEGORY_TYPE = "";

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonIgnore]
        [Ignore]
        public string CategoryName
        {
            // Resource key built from the enum name: MILEAGE gives "CATEGORY_TYPE_NAME_MILEAGE".
            // With no setter and both ignore attributes, it is recomputed on each read and never
            // stored or serialized.
            get { return com.torrolix.mobile.resources.StringResourceAccessor.GetString(string.Format("{0}{1}", "CATEGORY_TYPE_NAME_", CategoryType.ToString())); }
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("domestic")]
        public bool Domestic { get; set; }

        [JsonProperty("internal")]
        public bool Internal { get; set; }

        [JsonProperty("accountingNumberId")]
        public string AccountingNumberId { get; set; }

        [JsonProperty("iconUrl")]
        public string IconUrl { get; set; }

        [JsonProperty("invertedIconUrl")]
        public string InvertedIconUrl { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// Converted by VerificationClassTypeJsonConverter, a different converter from the one on
        /// CategoryType.
        /// </summary>
        [JsonProperty("verificationClassType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType Type { get; set; }

        [JsonProperty("classType")]
        [JsonConverter(typeof(ExpenseCategoryClassTypeJsonConverter))]
        public ExpenseCategoryType CategoryType { get; set; }

        /// <summary>
        /// Local links only: ServiceId ties a category to its Service, and SuggestionsId is how
        /// Suggestions.Categories is filled.
        /// </summary>
        [ForeignKey(typeof(Service))]
        [JsonIgnore]
        public int ServiceId { get; set; }

        [ForeignKey(typeof(Suggestions))]
        [JsonIgnore]
        public int SuggestionsId { get; set; }

        [JsonProperty("showAccounting")]
        public bool ShowAccounting { get; set; }

        [JsonProperty("showRepresentation")]
        public bool ShowRepresentation { get; set; }

        [JsonProperty("taxFreeAccountingNumberId")]
        public string TaxFreeAccountingNumberId { get; set; }

        [JsonProperty("taxableAccountingNumberId")]
        public string TaxableAccountingNumberId { get; set; }

        [JsonProperty("deductibleAccountingNumberId")]
        public string DeductibleAccountingNumberId { get; set; }

        [JsonProperty("nonDeductibleAccountingNumberId")]
        public string NonDeductibleAccountingNumberId { get; set; }

        /// <summary>
        /// OneToMany lists are loaded by SQLiteNetExtensions through foreign keys on the child
        /// types, not stored in this row.
        /// </summary>
        [JsonProperty("carTypes")]
        [OneToMany]
        public List<MileageCarType> CarTypes { get; set; }

        [JsonProperty("hasFleetManagement")]
        public bool HasFleetManagement { get; set; }

        /// <summary>
        /// Nullable, so a category without a default tax percent keeps null rather than 0.
        /// </summary>
        [JsonProperty("defaultTaxPercent")]
        public double? DefaultTaxPercent { get; set; }

        [JsonProperty("nonDeductableVat")]
        public bool NonDeductableVat { get; set; }

        [JsonProperty("useCustomRepresentationTypes")]
        public bool? UseCustomRepresentationTypes { get; set; }

        [JsonProperty("homeDestinationId")]
        public string HomeDestinationId { get; set; }

        [JsonProperty("customRepresentationTypes")]
        [OneToMany]
        public List<CustomRepresentationType> CustomRepresentationTypes { get; set; }

        [JsonProperty("allowanceSettings")]
        [OneToOne]
        public AccountingSettings AllowanceSettings { get; set; }

        /// <summary>
        /// Same mapping as WriteJson: REPRESENTATION gives REPRESENTATION_EXPENSE_CATEGORY_TYPE,
        /// and any value without a case, UNDEFINED included, gives UNDEFINED_EXPENSE_CATEGORY_TYPE.
        /// </summary>
        public string ClassName()
        {
            switch (CategoryType)
            {
                case ExpenseCategoryType.REPRESENTATION:
                    return REPRESENTATION_EXPENSE_CATEGORY_TYPE;
                case ExpenseCategoryType.MILEAGE:
                    return MILEAGE_EXPENSE_CATEGORY_TYPE;
                case ExpenseCategoryType.OTHER:
                    return OTHER_EXPENSE_CATEGORY_TYPE;
                case ExpenseCategoryType.SUBSISTENCE_ALLOWANCE:
                    return SUBSISTENCE_ALLOWANCE_CATEGORY_TYPE;
                case ExpenseCategoryType.BENEFIT:
                    return BENEFIT_CATEGORY_TYPE;
				case ExpenseCategoryType.FOOD_BENEFIT:
					return FOOD_BENEFIT_CATEGORY_TYPE;
				
				case ExpenseCategoryType.FUEL_BENEFITS:
					return FUEL_BENEFITS_CATEGORY_TYPE;


                default:
                    return UNDEFINED_EXPENSE_CATEGORY_TYPE;
            }
        }

        /// <summary>
        /// Property form of ClassName with an identical switch; unlike CategoryName it carries no
        /// JsonIgnore or Ignore attribute.
        /// </summary>
        public string ClassType
        {
            get
            {
                switch (CategoryType)
                {
                    case ExpenseCategoryType.REPRESENTATION:
                        return REPRESENTATION_EXPENSE_CATEGORY_TYPE;
                    case ExpenseCategoryType.MILEAGE:
                        return MILEAGE_EXPENSE_CATEGORY_TYPE;
                    case ExpenseCategoryType.OTHER:
                        return OTHER_EXPENSE_CATEGORY_TYPE;
                    case ExpenseCategoryType.SUBSISTENCE_ALLOWANCE:
                        return SUBSISTENCE_ALLOWANCE_CATEGORY_TYPE;
                    case ExpenseCategoryType.BENEFIT:
                        return BENEFIT_CATEGORY_TYPE;
                    case ExpenseCategoryType.FOOD_BENEFIT:
                        return FOOD_BENEFIT_CATEGORY_TYPE;
                    
                    case ExpenseCategoryType.FUEL_BENEFITS:
						return FUEL_BENEFITS_CATEGORY_TYPE;
				   

                    default:
                        return UNDEFINED_EXPENSE_CATEGORY_TYPE;
                }
            }

            // Empty protected setter: assignments are dropped and the getter always derives the
            // value from CategoryType.
            protected set
            {
            }
        }
    }
}

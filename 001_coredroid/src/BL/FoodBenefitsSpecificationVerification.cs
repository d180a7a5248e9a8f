/*
 * Models a food benefit verification: which meals were received on a date, and the amount. It is
 * exchanged as JSON and stored in SQLite as a child of an ExpenseRecord, with custom field values
 * as its own children. The constructor sets ClassType to FOOD_BENEFIT. AmountFormatted builds a
 * display label of the chosen meals from localized strings and does not use Amount.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class FoodBenefitsSpecificationVerification : BusinessEntityBase, IVerification, SAL.IRemoteObject, jint.IJintCustomFieldValueContract
    {
        public FoodBenefitsSpecificationVerification()
        {
            // Set here so a new instance reports its verification type before any JSON is applied;
            // a classType read from JSON replaces it.
            ClassType = VerificationType.FOOD_BENEFIT;
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set; }

        [JsonProperty("voucherDescription")]
        public string Description { get; set; }

        [JsonProperty("breakfast")]
        public bool Breakfast { get; set; }

        [JsonProperty("lunch")]
        public bool Lunch { get; set; }

        [JsonProperty("dinner")]
        public bool Dinner { get; set; }

        [JsonProperty("voucherDate")]
        public DateTime? Date { get; set; }

        [JsonProperty("amount")]
        public double? Amount { get; set; }
        
        /// <summary>
        /// Integer key of the owning ExpenseRecord row, kept out of JSON so that it exists only
        /// locally.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        [JsonIgnore]
        public String AmountFormatted
        {
            get
            {
                String lunch = this.Lunch.Equals(true) ? StringResourceAccessor.GetString("LUNCH") : "";
                String breakfast = this.Breakfast.Equals(true) ? StringResourceAccessor.GetString("BREAKFAST") : "";
                String dinner = this.Dinner.Equals(true) ? StringResourceAccessor.GetString("DINNER") : "";
                // Meals that are not chosen add empty strings, but both separators remain: with
                // only lunch chosen, the result is a space, the lunch label and another space.
                return breakfast + " " + lunch + " " + dinner;
            }
            // Assigned values are discarded, because the getter rebuilds the label from the meal
            // flags on every read.
            set { }
        }
        
        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }
    }
}

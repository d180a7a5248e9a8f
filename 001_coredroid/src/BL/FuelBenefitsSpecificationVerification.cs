/*
 * Models a fuel benefit verification for a car: odometer readings, work and private distances,
 * actual cost and a reporting period. It is exchanged as JSON and stored in SQLite under an
 * ExpenseRecord, with its car specification references and custom field values as child rows and
 * the period as a one-to-one child. AmountFormatted shows the odometer total with its unit.
 * IsNotCompletedPeriod compares the period's yyyy-MM name with the current month.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.core.jint;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class FuelBenefitsSpecificationVerification : BusinessEntityBase, IVerification, SAL.IRemoteObject, IJintCustomFieldValueContract
    {
        public FuelBenefitsSpecificationVerification()
        {
            ClassType = VerificationType.FUEL_BENEFITS;
            // New instances start in kilometres; a distanceUnit in JSON, read by
            // StringEnumConverter as the member's name, overwrites it.
            DistanceUnit = CarSpecificationVerification.DistanceUnitType.KM;
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set; }

        [JsonProperty("voucherDescription")]
        public string Description { get; set; }

        [JsonProperty("voucherDate")]
        public DateTime? Date { get; set; }

        [JsonProperty("amount")]
        public double? Amount { get; set; }
        
        [JsonProperty("owner")]
        public string Owner { get; set; }
        
        [JsonProperty("ownerName")]
        public string OwnerName { get; set; }

        [JsonProperty("ownerEmail")]
        public string OwnerEmail { get; set; }
        
        [JsonProperty("odometerStart")]
        public double? OdometerStart { get; set; }

        [JsonProperty("odometerEnd")]
        public double? OdometerEnd { get; set; }

        [JsonProperty("odometerEndPrev")]
        public double? OdometerEndPrev { get; set; }
        
        [JsonProperty("odometerTotal")]
        public double? OdometerTotal { get; set; }

        [JsonProperty("workMiles")]
        public double? WorkMiles { get; set; }

        [JsonProperty("privateMiles")]
        public double? PrivateMiles { get; set; }

        /// <summary>
        /// Unlike the other numeric values this one is not nullable, so an absent value reads as 0.
        /// </summary>
        [JsonProperty("actualCost")]
        public double ActualCost { get; set; }
        
        [JsonProperty("distanceUnit")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CarSpecificationVerification.DistanceUnitType DistanceUnit { get; set; }
        
        [JsonProperty("carSpecificationRecords")]
        [OneToMany]
        public List<FuelBenefitCarSpecificationReference> CarSpecificationRecords { get; set; }

        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        [JsonIgnore]
        public string AmountFormatted
        {
            get
            {
                // A missing odometer total shows as 0, so an instance with no total and the
                // default unit gives "0 KM".
                var total = OdometerTotal.HasValue ? OdometerTotal.Value : 0;
                // string.Format uses the current culture here, so a total of 12.5 can appear as
                // 12,5 where the decimal separator is a comma.
                return string.Format("{0} {1}", total, DistanceUnit.ToString());
            }
            // Assigned values are discarded; the text is derived again on each read.
            set { }
        }

        [JsonProperty("period")]
        [OneToOne]
        public FuelBenefitPeriod Period { get; set; }

        [JsonIgnore]
        public bool IsNotCompletedPeriod
        {
            get
            {
                // A missing period or an empty name counts as a completed period.
                if (Period == null || string.IsNullOrEmpty(Period.Name))
                {
                    return false;
                }
                try
                {
                    // Only exactly four year digits, a dash and two month digits parse; any other
                    // text throws and falls through to the false result below.
                    var dt = DateTime.ParseExact(Period.Name, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                    // Compared against local time, not UTC.
                    var now = DateTime.Now;
                    if (dt.Year > now.Year)
                    {
                        // Any later year counts as not completed, whatever its month.
                        return true;
                    }
                    // In the current year, the current and later months count: if now is month 5
                    // of year Y, then Y-05 through Y-12 give true and Y-04 gives false.
                    if (dt.Year == now.Year && dt.Month >= now.Month)
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }

                // Reached for past months and for names that failed to parse.
                return false;
            }
        }
        
        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }
    }
}

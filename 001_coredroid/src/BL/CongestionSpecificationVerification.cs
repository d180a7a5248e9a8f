/*
 * A verification row for a congestion specification, read from JSON and stored under an
 * ExpenseRecord with its own custom field values. It defaults its class type to BENEFIT. Date,
 * Description and AmountFormatted are read-only views over other fields, and their setters discard
 * any input.
 */
using com.torrolix.mobile.core.jint;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;


namespace com.torrolix.mobile.core.BL
{
    public class CongestionSpecificationVerification : BusinessEntityBase, IBusinessEntity, IVerification, SAL.IRemoteObject, IJintCustomFieldValueContract
    {
        public CongestionSpecificationVerification()
        {
            // Newtonsoft runs this constructor before setting properties, so BENEFIT remains only
            // when the JSON has no classType.
            ClassType = VerificationType.BENEFIT;
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set; }

        [JsonProperty("amount")]
        public double? Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("totalAmount")]
        public double? TotalAmount { get; set; }

        [JsonProperty("amountInService")]
        public double? AmountInService { get; set; }

        [JsonProperty("amountPrivate")]
        public double? AmountPrivate { get; set; }

        [JsonProperty("periodId")]
        public string PeriodId { get; set; }

        [JsonProperty("voucherDate")]
        public DateTime? VoucherDate { get; set; }

        [JsonProperty("voucherDescription")]
        public string VoucherDescription { get; set; }

        public DateTime? Date { get { return VoucherDate; } set { } }
        /// <summary>
        /// Returns PeriodId. Ignore keeps SQLite from creating a column for it.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string Description { get { return PeriodId; } set { } }

        #region Foreign table - One to many

        [JsonIgnore]
        [ForeignKey(typeof(ExpenseRecord))]
        public int ExpenseRecordId { get; set; }

        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }

        #endregion

        #region Not serializeable properties and methods

        /// <summary>
        /// Formats AmountPrivate, not Amount or TotalAmount, with null taken as zero. For
        /// AmountPrivate 12.5 and Currency EUR it yields "12.5 EUR", with the decimal separator
        /// following the current culture.
        /// </summary>
        [JsonIgnore]
        public string AmountFormatted
        {
            get
            {
                double amount = AmountPrivate.HasValue ? AmountPrivate.Value : 0;
                return string.Format("{0} {1}", amount, Currency);
            }
            set { }
        }
#endregion
    }
}

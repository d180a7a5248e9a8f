/*
 * Represents a card transaction received as JSON and stored in SQLite, with a foreign key tying it
 * to a ReceiptVerification. Three inputs decide the localized status text from GetStatusString and
 * whether IsValidToReport accepts the transaction: the EventType string, compared against the
 * constants below, the capture-expiry flag, and the receipt verification's amount.
 * CardTransactionList is the envelope for a set of transactions, together with a total count and
 * the server time.
 */
using com.torrolix.mobile.core;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using Newtonsoft.Json.Converters;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.core.BL
{
    public class CardTransaction : BusinessEntityBase, IStatusObject, SAL.IRemoteObject
    {
        /// <summary>
        /// EventType is compared to these strings with ordinal, case-sensitive equality, so
        /// incoming values must match them exactly.
        /// </summary>
        public const string EVENT_TYPE_AUTHORIZATION_ACCEPTED = "AUTHORIZATION_ACCEPTED";
        public const string EVENT_TYPE_AUTHORIZATION_REJECTED = "AUTHORIZATION_REJECTED";
        public const string EVENT_TYPE_AUTHORIZATION_REVERSAL = "AUTHORIZATION_REVERSAL";
        public const string EVENT_TYPE_CAPTURE = "CAPTURE";
        public const string EVENT_TYPE_REFUND = "REFUND";

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("organizationId")]
        public string OrganizationId { get; set; }

        [JsonProperty("transAmount")]
        public double? TransAmount { get; set; }

        [JsonProperty("currencyCode")]
        public string CurrencyCode { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }

        [JsonProperty("voucherId")]
        public string VoucherId { get; set; }

        [JsonProperty("transactionDescription")]
        public string TransactionDescription { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("posName")]
        public string PosName { get; set; }

        [JsonProperty("billingAmount")]
        public double? BillingAmount { get; set; }

        [JsonProperty("billingExchangeRate")]
        public double? BillingExchangeRate { get; set; }

        [JsonProperty("billingCurrencyCode")]
        public string BillingCurrencyCode { get; set; }

        [JsonProperty("vatAmount")]
        public double? VatAmount { get; set; }

        [JsonProperty("lastUpdated")]
        public DateTime? LastUpdated { get; set; }

        [JsonProperty("dateCreated")]
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// StringEnumConverter reads and writes the enum by its member name rather than its number.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StatusType Status { get; set; }

        [JsonProperty("isPrivate")]
        public bool IsPrivate { get; set; }

        [JsonProperty("isFtg")]
        public bool IsFtg { get; set; }

        [JsonProperty("isFtgDebet")]
        public bool IsFtgDebet { get; set; }

        [JsonIgnore]
        public string AmountFormatted
        {
            // A missing TransAmount is formatted as 0 in CurrencyCode. The empty setter discards
            // assignments, and JsonIgnore keeps the value out of JSON.
            get { return Utilities.FormatCurrency(TransAmount.HasValue ? TransAmount.Value : 0, CurrencyCode); }
            set {}
        }

        [JsonProperty("iconUrl")]
        public string IconUrl { get; set; }

        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("tAuthExpired")]
        public bool TAuthExpired { get; set; }

        [JsonProperty("tCaptureExpired")]
        public bool TCaptureExpired { get; set; }

        [JsonProperty("tRefundExpired")]
        public bool TRefundExpired { get; set; }

        public string GetStatusString(ReceiptVerification verification)
        {
            // Checks run in order. An accepted authorization reads as preliminary until
            // TCaptureExpired is set, and as not booked after that. A capture reads as booked, and
            // a refund is decided by the verification amount. Rejected authorizations, reversals
            // and any other or null EventType return an empty string.
            string status = "";
            if (EventType == EVENT_TYPE_AUTHORIZATION_ACCEPTED && !TCaptureExpired)
            {
                status = StringResourceAccessor.GetString("TRANSACTION_STATUS_PRELIMINARY");
            }
            else if (EventType == EVENT_TYPE_AUTHORIZATION_ACCEPTED && TCaptureExpired)
            {
                status = StringResourceAccessor.GetString("TRANSACTION_STATUS_NOT_BOOKED");
            }
            else if (EventType == EVENT_TYPE_CAPTURE)
            {
                status = StringResourceAccessor.GetString("TRANSACTION_STATUS_BOOKED");
            }
            else if (EventType == EVENT_TYPE_REFUND)
            {
                // Only a non-null verification with an Amount of 0 or less gives repurchased, e.g.
                // 0 or -20. A null verification, a null Amount or 12.50 gives partially
                // repurchased.
                if (verification != null && verification.Amount.HasValue && verification.Amount <= 0)
                {
                    status = StringResourceAccessor.GetString("TRANSACTION_STATUS_REPURCHASED");
                }
                else
                {
                    status = StringResourceAccessor.GetString("TRANSACTION_STATUS_PARTIALLY_REPURCHASED");
                }
            }

            return status;
        }

        public bool IsValidToReport(ReceiptVerification verification)
        {
            bool valid = true;
            // && binds tighter than ||, so three cases fail: a refund with Amount ≤ 0, a reversal
            // with Amount ≤ 0, or an expired capture for any event type. The checks read
            // verification.CardTransaction rather than this instance, so verification and its
            // CardTransaction must both be non-null.
            if ((verification.CardTransaction.EventType == EVENT_TYPE_REFUND && verification.Amount.HasValue && verification.Amount <= 0) || verification.CardTransaction.EventType == EVENT_TYPE_AUTHORIZATION_REVERSAL && verification.Amount.HasValue && verification.Amount <= 0 || verification.CardTransaction.TCaptureExpired)
            {
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Foreign key to the owning ReceiptVerification row. It is set locally and is never read
        /// from or written to JSON.
        /// </summary>
        [ForeignKey(typeof(ReceiptVerification))]
        [JsonIgnore]
        public int ReceiptVerificationId { get; set; }
    }

    public class CardTransactionList
    {
        [JsonProperty("cardTransactions")]
        public List<CardTransaction> CardTransactions { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("serverTime")]
        public DateTime ServerTime { get; set; }
    }
}

/*
 * Models a receipt verification that is exchanged as JSON and stored in SQLite under an expense
 * record, with its card transaction, custom field values and attachments as related rows. Several
 * ignored properties turn the stored data into display text: the card transaction line, the amount
 * with or without currency, and the URL of the receipt image content. Their setters, where
 * present, discard input, so only the underlying fields are persisted or sent.
 */
namespace com.torrolix.mobile.core.BL
{
	using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using SQLiteNetExtensions.Attributes;
    using System.Collections.Generic;
    using SQLite.Net.Attributes;
    using com.torrolix.mobile.core.jint;
    using System.Linq;
    using com.torrolix.mobile.resources;

	public class ReceiptVerification : BusinessEntityBase, IVerification, jint.IJintCustomFieldValueContract
	{
		public ReceiptVerification ()
		{
			// Gives a receipt created in the app the RECEIPT kind, which
			// VerificationClassTypeJsonConverter writes out as the current receipt class name.
			ClassType = VerificationType.RECEIPT;
		}

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set;}

        [JsonProperty("description")]
        public string Description { get; set;}

        [JsonProperty("amount")]
        public double? Amount { get; set;}

        [JsonProperty("taxAmount")]
        public double? TaxAmount { get; set;}

        [JsonProperty("classType")]
        [JsonConverter(typeof(VerificationClassTypeJsonConverter))]
        public VerificationType ClassType { get; set;}

        [JsonProperty("purchaseDate")]
        public DateTime? PurchaseDate { get; set;}

        [JsonProperty("tip")]
        public double? Tip { get; set;}

        [JsonProperty("storeName")]
        public string StoreName { get; set;}

        /// <summary>
        /// Gets or sets the name of the store from store id.
        /// </summary>
        /// <value>The name of the store from store id.</value>
        [JsonProperty("storeNameFromStoreId")]
        public string StoreNameFromStoreId { get; set; }

        [JsonProperty("storeId")]
        public string StoreId { get; set;}

        [JsonProperty("comment")]
        public string Comment { get; set;}

        [JsonProperty("storeIconUrl")]
        public string StoreIconUrl { get; set;}

        [JsonProperty("exchangeRate")]
        public double? ExchangeRate { get; set;}

        [JsonProperty("currency")]
        public string Currency { get; set;}

        /// <summary>
        /// Gets or sets the verification number (if any)
        /// </summary>
        /// <value>The verification number.</value>
        [JsonProperty("verificationNumber")]
        public string VerificationNumber { get; set; }

        [JsonProperty("externalReceiptLink")]
        public string ExternalReceiptLink { get; set; }

        /// <summary>
        /// Stored as a related row in SQLite and embedded as an object in the JSON.
        /// </summary>
        [JsonProperty("cardTransaction")]
        [OneToOne]
        public CardTransaction CardTransaction { get; set; }

        [JsonIgnore]
        [Ignore]
        public string CardTransactionDescription
        {
            get
            {
                // Empty when there is no card transaction. Otherwise it is the transaction
                // description, or the localized NO_DESCRIPTION text when that is null or empty,
                // then " - " and the transaction's formatted amount, then the localized PRIVATE
                // text in parentheses for private transactions.
                string retValue = string.Empty;
                if (this.CardTransaction != null)
                {
                    retValue = string.IsNullOrEmpty(this.CardTransaction.Description) ? StringResourceAccessor.GetString("NO_DESCRIPTION") : this.CardTransaction.Description;
                    retValue = retValue + " - " + this.CardTransaction.AmountFormatted;
                    if (this.CardTransaction.IsPrivate)
                    {
                        retValue = retValue + " (" + StringResourceAccessor.GetString("PRIVATE") + ")";
                    }
                }
                return retValue;
            }
        }

        [JsonIgnore]
        [Ignore]
        public DateTime? Date
        {
            get
            {
                return PurchaseDate;
            }
            set {}
        }

        [JsonIgnore]
        [Ignore]
        public string AmountFormatted
        {
            get
            {
                // With a currency, the amount goes through Utilities.FormatCurrency, and a null
                // amount counts as 0. Without one, the raw number is shown in the current culture,
                // or "0" when it is null.
                if (!string.IsNullOrEmpty(this.Currency))
                {
                    return Utilities.FormatCurrency(this.Amount.HasValue ? this.Amount.Value : 0, this.Currency);
                }
                else
                {
                    return !this.Amount.HasValue ? "0" : this.Amount.Value.ToString();
                }
            }
            set {}
        }

        /// <summary>
        /// Gets the receipt render URL.
        /// </summary>
        /// <value>The receipt render URL.</value>
        [JsonIgnore]
        [Ignore]
        public string ReceiptRenderUrl
        {
            get
            {
                string retValue = null;
                if (this.Content != null)
                {
                    // Every content entry is checked without breaking, so if several have the
                    // RECEIPT_VERIFICATION type the last one's URL wins; the result is null when
                    // there are none or Content is null.
                    foreach (Content content in this.Content)
                    {
                        if (content.Type == com.torrolix.mobile.core.BL.Content.AttachmentType.RECEIPT_VERIFICATION)
                        {
                            retValue = content.Url;
                        }
                    }
                }
                return retValue;
            }
            set {}
        }

        /// <summary>
        /// Links the row to its parent ExpenseRecord in SQLite only; the JSON never carries it.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }

        [JsonProperty("customFields")]
        [OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }

        [JsonProperty("content")]
        [OneToMany]
        public List<Content> Content { get; set; }
	}
}

/*
 * A representation type within an expense category, read from JSON and stored under an
 * ExpenseCategory. It carries accounting numbers, remuneration, sort order and flags for extra
 * input fields.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;
using com.torrolix.mobile.resources;


namespace com.torrolix.mobile.core.BL
{
   public class CustomRepresentationType : BusinessEntityBase
    {
        /// <summary>
        /// The JSON key accountingNumber feeds a property named AccountingNumberId, whereas the two
        /// keys below carry the Id suffix themselves.
        /// </summary>
        [JsonProperty("accountingNumber")]
        public string AccountingNumberId { get; set; }

        [JsonProperty("deductibleAccountingNumberId")]
		public string DeductibleAccountingNumberId { get; set; }

		[JsonProperty("nonDeductibleAccountingNumberId")]
		public string NonDeductibleAccountingNumberId { get; set; }

		[JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("remuneration")]
        public double? Remuneration { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        [JsonProperty("showLiquorField")]
        public bool ShowLiquorField { get; set; }

        [JsonProperty("showNumberOfExternalGuestField")]
        public bool ShowNumberOfExternalGuestField { get; set; }

        /// <summary>
        /// Looks up Code as a string resource key. A null Code, or any exception from the lookup,
        /// yields an empty string. The empty setter lets storage and binding assign a value without
        /// effect.
        /// </summary>
        [JsonIgnore]
        public string PlaceHolder
        {
            get
            {
                string result = String.Empty;

                try
                {
                    if (Code != null)
                    {
                        result = StringResourceAccessor.GetString(Code);
                    }
                }
                catch { }

                return result;
            }
            set { }
        }

        [JsonIgnore]
        [ForeignKey(typeof(ExpenseCategory))]
        public int ExpenseCategoryId { get; set; }
    }
}

/*
 * Holds one accounting line of an expense record: an amount, a comment and an accounting number id
 * that travel as JSON, plus an integer foreign key that ties the SQLite row to its parent
 * ExpenseRecord.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class Accounting : BusinessEntityBase, IRemoteObject
    {
    	[JsonProperty("id"), Indexed]
        public string Id { get; set; }
        
        [JsonProperty("comment")]
        public string Comment { get; set; }
        
        [JsonProperty("delete")]
        public bool Delete { get; set; }
        
        /// <summary>
        /// Nullable, so when the JSON has no amount the value stays null instead of becoming zero.
        /// </summary>
        [JsonProperty("amount")]
        public double? Amount { get; set; }
        
        [JsonProperty("accountingNumberId")]
        public string AccountingNumberId { get; set; }

        /// <summary>
        /// Local link to the owning ExpenseRecord row, used only by the SQLite relation and kept
        /// out of the JSON.
        /// </summary>
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }
    }
}

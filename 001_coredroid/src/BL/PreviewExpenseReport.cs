namespace com.torrolix.mobile.core.BL
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Collections.Generic;
    using SQLite.Net.Attributes;
    using SQLiteNetExtensions.Attributes;

    /// <summary>
    /// An ExpenseReport that also carries its expense records inline under the expenseRecords JSON
    /// key.
    /// </summary>
    public class PreviewExpenseReport : ExpenseReport
    {
        /// <summary>
        /// Gets or sets the expense records.
        /// </summary>
        /// <value>The expense records.</value>
        [JsonProperty("expenseRecords")]
        public List<ExpenseRecord> ExpenseRecords { get; set; }
    }
}

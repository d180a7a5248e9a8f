/*
 * Holds a text message tied to an expense report, with a render URL; ReportId comes from JSON,
 * while ExpenseReportId is the local integer foreign key kept out of JSON.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class Message : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("expenseReportId")]
        public string ReportId { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("renderUrl")]
        public string RenderUrl { get; set; }

        [ForeignKey(typeof(ExpenseReport))]
        [JsonIgnore]
        public int ExpenseReportId { get; set; }
    }
}

/*
 * Holds per-organization employee settings that are read from JSON and stored in SQLite;
 * OrganizationId links the row to its Organization and is kept out of the JSON.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class Employee : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// Does the employee use the city congestion function?
        /// </summary>
        [JsonProperty("usesCongestion")]
        public bool UsesCongestion { get; set; }

        [ForeignKey(typeof(Organization))]
        [JsonIgnore]
        public string OrganizationId { get; set; }
    }
}

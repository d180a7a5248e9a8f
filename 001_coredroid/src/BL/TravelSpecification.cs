/*
 * Describes one travel entry: its departure and destination, two optional dates with their enable
 * flags, and start, end and continuation markers. It is synced as JSON and stored under a
 * TravelExpenseVerification.
 */
using System;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class TravelSpecification : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("departureName")]
        public string DepartureName { get; set; }

        [JsonProperty("departureAddress")]
        public string DepartureAddress { get; set; }

        [JsonProperty("destinationName")]
        public string DestinationName { get; set; }

        [JsonProperty("destinationAddress")]
        public string DestinationAddress { get; set; }

        [JsonProperty("date1")]
        public DateTime? Date1 { get; set; }

        /// <summary>
        /// The flag is kept apart from Date1, so a disabled date can still hold a value and an
        /// enabled one can be null.
        /// </summary>
        [JsonProperty("date1Enabled")]
        public bool Date1Enabled { get; set; }

        [JsonProperty("date2")]
        public DateTime? Date2 { get; set; }

        [JsonProperty("date2Enabled")]
        public bool Date2Enabled { get; set; }

        [JsonProperty("isTravelStart")]
        public bool IsTravelStart { get; set; }


        [JsonProperty("isTravelEnd")]
        public bool IsTravelEnd { get; set; }

        [JsonProperty("isTravelContinuous")]
        public bool IsTravelContinuous { get; set; }

        [JsonProperty("countryId")]
        public string CountryId { get; set; }

        [JsonProperty("delete")]
        public bool Delete { get; set; }

        /// <summary>
        /// A plain integer read from JSON; nothing here keeps it unique or ordered among the
        /// entries of one expense.
        /// </summary>
        [JsonProperty("index")]
        public int Index { get; set; }

        /// <summary>
        /// Local foreign key excluded from JSON; it must be set locally to link the row to its
        /// expense.
        /// </summary>
        [ForeignKey(typeof(TravelExpenseVerification))]
        [JsonIgnore]
        public int TravelExpenseId { get; set; }
    }
}

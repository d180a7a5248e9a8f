/*
 * Holds one accommodation period of a travel expense, with optional from and to dates and a delete
 * flag. It is synced as JSON and stored locally under a TravelExpenseVerification.
 */
using System;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class TravelAccomodation : BusinessEntityBase, IRemoteObject
    {
        /// <summary>
        /// Copies only the members listed here. A property added to this class stays at its default
        /// in the copy unless it is added here too.
        /// </summary>
        public TravelAccomodation Clone()
        {
            return new TravelAccomodation
            {
                Identifier = Identifier,
                IsChanged = IsChanged,
                Id = Id,
                FromDate = FromDate,
                ToDate = ToDate,
                Delete = Delete,
                TravelExpenseId = TravelExpenseId
            };
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("fromDate")]
        public DateTime? FromDate { get; set; }

        [JsonProperty("toDate")]
        public DateTime? ToDate { get; set; }

        [JsonProperty("delete")]
        public bool Delete { get; set; }

        [ForeignKey(typeof(TravelExpenseVerification))]
        [JsonIgnore]
        public int TravelExpenseId { get; set; }
    }
}

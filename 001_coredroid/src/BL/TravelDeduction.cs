/*
 * Records which meals of one travel day are deducted and the type of each deduction, as
 * JSON-synced fields stored under a TravelExpenseVerification; Clone gives an independent copy of
 * all of them.
 */
using System;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class TravelDeduction : BusinessEntityBase, IRemoteObject
    {
        /// <summary>
        /// No property in this class has this type; the DeductionType* properties hold plain
        /// strings.
        /// </summary>
        public enum DeductionType
        {
            PAID_YOURSELF, FOOD_BENEFITS, BREAKFAST_IN_HOTEL, FOOD_IN_TICKET,FOOD_IN_REPRESENTATION
        }

        /// <summary>
        /// Copies every property declared here, including the local-only Label, plus Identifier and
        /// IsChanged. Strings and nullable dates are immutable, so the copy shares no mutable state
        /// with the source.
        /// </summary>
        public TravelDeduction Clone()
        {
            return new TravelDeduction
            {
                Identifier = Identifier,
                IsChanged = IsChanged,
                Id = Id,
                Date = Date,
                Breakfast = Breakfast,
                Lunch = Lunch,
                Dinner = Dinner,
                Delete = Delete,
                TravelExpenseId = TravelExpenseId,
                DeductionTypeBreakfast = DeductionTypeBreakfast,
                DeductionTypeLunch = DeductionTypeLunch,
                DeductionTypeDinner = DeductionTypeDinner,
                Label = Label
            };
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("breakfast")]
        public bool Breakfast { get; set; }

        [JsonProperty("lunch")]
        public bool Lunch { get; set; }

        [JsonProperty("dinner")]
        public bool Dinner { get; set; }

        [JsonProperty("delete")]
        public bool Delete { get; set; }

        /// <summary>
        /// Stored and sent as free text, so any string is accepted. Nothing ties it to the matching
        /// meal flag.
        /// </summary>
        [JsonProperty("deductionTypeBreakfast")]
        public string DeductionTypeBreakfast { get; set; }
         
        [JsonProperty("deductionTypeLunch")] 
        public string DeductionTypeLunch { get; set; }
         
        [JsonProperty("deductionTypeDinner")]  
        public string DeductionTypeDinner { get; set; }

		/// <summary>
		/// Excluded from JSON, so it exists only locally, yet Clone carries it over.
		/// </summary>
		[JsonIgnore]
		public string Label { get; set; }

        [ForeignKey(typeof(TravelExpenseVerification))]
        [JsonIgnore]
        public int TravelExpenseId { get; set; }
    }
}

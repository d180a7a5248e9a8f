/*
 * Representation details attached to an expense record: the type, a liquor flag, guest counts and
 * a guest list. It is serialized as JSON and stored in SQLite, with Guests as one-to-many child
 * rows and the parent ExpenseRecord linked by an integer foreign key kept out of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class Representation : BusinessEntityBase, IRemoteObject
    {
        /// <summary>
        /// Named representation kinds. The Type property below is a plain string, so nothing in
        /// this class ties its value to one of these members.
        /// </summary>
        public enum RepresentationType
        {
            LUNCH,
            DINNER,
            OTHER,
            REFRESHMENTS,
            DEFAULT,
            FOOD_RESTAURANT,
            FOOD_RESTAURANT_INTERNAL,
            GIFTS,
            GIFTS_INTERNAL,
            TRAVEL_AND_OVERNIGHT,
            TRAVEL_AND_OVERNIGHT_INTERNAL,
            REFRESHMENTS_WORKPLACE,
            REFRESHMENTS_OUTSIDE_WORKPLACE,
            FOOD_WORKPLACE,
            FOOD_WORKPLACE_EDUCATION,
            FOOD_WORKPLACE_EDUCATION_INTERNAL,
            FOOD_WORKPLACE_INTERNAL
        }

    	[JsonProperty("id"), Indexed]
        public string Id { get; set; }
        
        [JsonProperty("type")]
        public string Type { get; set; }
        
        [JsonProperty("includesLiquor")]
        public bool IncludesLiquor { get; set; }
        
        [JsonProperty("guests")]
        [OneToMany]
        public List<Guest> Guests { get; set; }
        
        [JsonProperty("delete")]
        public bool Delete { get; set; }

        [JsonProperty("guestListAttached")]
        public bool GuestListAttached { get; set; }

        /// <summary>
        /// The counts are stored separately from Guests. Nothing here keeps them in step with
        /// Guests.Count or with each other.
        /// </summary>
        [JsonProperty("numberOfGuests")]
        public int NumberOfGuests { get; set; }

        [JsonProperty("numberOfExternalGuests")]
        public int NumberOfExternalGuests { get; set; }
        
        [ForeignKey(typeof(ExpenseRecord))]
        [JsonIgnore]
        public int ExpenseRecordId { get; set; }
    }
}

/*
 * Describes one mileage vehicle type with its remuneration value and on/off flags. It maps to JSON
 * through the JsonProperty names and is stored as a SQLite row linked to an ExpenseCategory.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class MileageCarType : BusinessEntityBase, IRemoteObject
    {

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// The enum travels as an upper-case string code through MileageCarTypeEnumJsonConverter,
        /// and codes it does not recognise load as UNKNOWN.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(MileageCarTypeEnumJsonConverter))]
        public MileageCarTypeEnum CarType { get; set; }

        [JsonProperty("remuneration")]
        public double Remuneration { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("isDefault")]
        public bool IsDefault { get; set; }

        [JsonProperty("remunerationTransportActive")]
        public bool RemunerationTransportActive { get; set; }

        [JsonProperty("remunerationGravelActive")]
        public bool RemunerationGravelActive { get; set; }

        [JsonProperty("remunerationPassengerActive")]
        public bool RemunerationPassengerActive { get; set; }

        [JsonProperty("remunerationTrailerActive")]
        public bool RemunerationTrailerActive { get; set; }

        [JsonProperty("remunerationCaravanActive")]
        public bool RemunerationCaravanActive { get; set; }

        [JsonProperty("remunerationHeavyCaravanActive")]
        public bool RemunerationHeavyCaravanActive { get; set; }

        [JsonProperty("remunerationDogActive")]
        public bool RemunerationDogActive { get; set; }

        /// <summary>
        /// Local foreign key to ExpenseCategory, excluded from JSON, so it is never serialized or
        /// filled from incoming data and must be set locally.
        /// </summary>
        [ForeignKey(typeof(ExpenseCategory))]
        [JsonIgnore]
        public int CategoryId { get; set; }

    }
}

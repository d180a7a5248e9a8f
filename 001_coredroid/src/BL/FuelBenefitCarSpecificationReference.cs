/*
 * Links a fuel benefit verification to a car specification record by its string id. The delete
 * flag is sent in JSON, and the row is stored locally under its
 * FuelBenefitsSpecificationVerification.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class FuelBenefitCarSpecificationReference : BusinessEntityBase, IRemoteObject
    {
        public FuelBenefitCarSpecificationReference()
        { }

        /// <summary>
        /// By default the reference is not flagged for deletion and its local parent key is 0 until
        /// one is passed in.
        /// </summary>
        public FuelBenefitCarSpecificationReference(string carSpecificationRecordId, bool delete = false, int fuelBenefitIdentifier = 0)
        {
            Id = carSpecificationRecordId;
            Delete = delete;
            FuelBenefitSpecificationVerificationId = fuelBenefitIdentifier;
        }

        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }
        
        [JsonProperty("delete")]
        public bool Delete { get; set; }

        [ForeignKey(typeof(FuelBenefitsSpecificationVerification))]
        [JsonIgnore]
        public int FuelBenefitSpecificationVerificationId { get; set; }
    }
}

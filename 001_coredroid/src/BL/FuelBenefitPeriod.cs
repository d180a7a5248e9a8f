/*
 * Describes the period a fuel benefit verification covers: a numeric id, an external id and a Name
 * that FuelBenefitsSpecificationVerification parses as a yyyy-MM month.
 */
using System;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
    public class FuelBenefitPeriod : BusinessEntityBase, IRemoteObjectExternal
    {
        [JsonProperty("id")]
        [Indexed]
        public Int32 Id { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [ForeignKey(typeof(FuelBenefitsSpecificationVerification))]
        [JsonIgnore]
        public int FuelBenefitsSpecificationVerificationId { get; set; }
    }
}

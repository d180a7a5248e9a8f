/*
 * Destinations with their server time, read from JSON and stored per organization.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using System;
using System.Collections.Generic;


namespace com.torrolix.mobile.core.BL
{
    public class DestinationList
    {
        [JsonProperty("destinations")]
        public List<Destination> Destinations { get; set; }

        [JsonProperty("serverTime")]
        public DateTime ServerTime { get; set; }
    }

    public class Destination : BusinessEntityBase, SAL.IRemoteObject
    {
        /// <summary>
        /// A fresh GUID per instance. It is never written to InternalId.
        /// </summary>
        string _id = Guid.NewGuid().ToString();

        public string InternalId { get; set; }

        [JsonProperty("id")]
        [Indexed]
        public string Id
        {
            // While Identifier is 0, this returns the per-instance GUID even after Id was set.
            // Once Identifier is non-zero, it returns InternalId, which the setter fills.
            get
            {
                if (this.Identifier != 0)
                {
                    return InternalId;
                }

                return _id;
            }
            set
            {
                InternalId = value;
            }
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isocode")]
        public string Isocode { get; set; }

        [JsonIgnore]
        [Indexed]
        public string OrganizationId { get; set; }
    }
}

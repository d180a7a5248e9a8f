/*
 * One guest at a representation, with a name and a company carried in JSON. It is stored in SQLite
 * as a child of Representation through an integer foreign key that is kept out of JSON.
 */
using com.torrolix.mobile.core.BL;
using SQLite.Net.Attributes;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class Guest : BusinessEntityBase, IRemoteObject
    {
    	[JsonProperty("id"), Indexed]
        public string Id { get; set; }

        [JsonProperty("company")]
        public string Company { get; set; }

    	[JsonProperty("name")]
        public string Name { get; set; }

    	[JsonProperty("delete")]
        public bool Delete { get; set; }

        [ForeignKey(typeof(Representation))]
        [JsonIgnore]
        public int RepresentationId { get; set; }
    }
}

/*
 * Maps a postal address with up to three street lines between JSON and a local SQLite table. The
 * string Id is indexed for lookups, while OrganizationId is a local integer link to the owning
 * organization and is kept out of JSON.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class Address : BusinessEntityBase, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("street1")]
		public string Street1 { get; set; }

		[JsonProperty("street2")]
		public string Street2 { get; set; }

		[JsonProperty("street3")]
		public string Street3 { get; set; }

		[JsonProperty("city")]
		public string City { get; set; }

		[JsonProperty("postalCode")]
		public string PostalCode { get; set; }

		[JsonProperty("country")]
		public string Country { get; set; }

		[ForeignKey(typeof(Organization))]
		[JsonIgnore]
		public int OrganizationId { get; set; }
	}
}

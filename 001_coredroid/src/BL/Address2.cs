using System;

using com.torrolix.mobile.core.SAL;

using Newtonsoft.Json;

using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Address.
	/// </summary>
	[JsonObject (MemberSerialization.OptIn)]
	public class Address2 : BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="com.torrolix.mobile.core.BL.Address2"/> class.
		/// </summary>
		public Address2 ()
		{
			// Text fields start as empty strings, not null, so a new address can be read or shown
			// before it is filled in. Id and Country are not set here and stay null until
			// assigned. CountryId is stored apart from Country because the country's own Id is a
			// string.
			Street1 = "";
			City = "";
			PostalCode = "";
		}

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the street1.
		/// </summary>
		/// <value>The street1.</value>
		[JsonProperty("street1")]
		public string Street1 { get; set; }

		/// <summary>
		/// Gets or sets the city.
		/// </summary>
		/// <value>The city.</value>
		[JsonProperty("city")]
		public string City { get; set; }

		/// <summary>
		/// Gets or sets the postal code.
		/// </summary>
		/// <value>The postal code.</value>
		[JsonProperty("postalCode")]
		public string PostalCode { get; set; }

		/// <summary>
		/// Country identifier - DON'T USE standard ID because country's ID contained in the data is string!
		/// </summary>
		/// <value>The country identifier.</value>
		[JsonIgnore]
		public Int32 CountryId { get; set; }

		/// <summary>
		/// Gets or sets the country.
		/// </summary>
		/// <value>The country.</value>
		[JsonProperty ("country"), ManyToOne ("CountryId")]
		public Country Country { get; set; }

		/// <summary>
		/// Gets or sets the organization identifier.
		/// </summary>
		/// <value>The organization identifier.</value>
		[ForeignKey(typeof(Organization)), JsonIgnore]
		public int OrganizationId { get; set; }

		/// <summary>
		/// Gets or sets the store identifier.
		/// </summary>
		/// <value>The store identifier.</value>
		[ForeignKey(typeof(Store)), JsonIgnore]
		public int StoreId { get; set; }
	}
}

using System;
using System.Globalization;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Country.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Country : BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the iso2
		/// </summary>
		/// <value>The iso2</value>
		[JsonProperty("iso2")]
		public string Iso2 { get; set; }

        /// <summary>
        /// Gets or sets the iso3
        /// </summary>
        /// <value>The iso3</value>
        [JsonProperty("iso3")]
        public string Iso3 { get; set; }

        /// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		[JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty ("lastUpdated")]
        public DateTime LastUpdated { get; set; }
        /// <summary>
        /// Gets the name in native language, if available, otherwise name.
        /// </summary>
        /// <value></value>
        [JsonIgnore, Ignore]
        public string NativeName
        {
            get
            {
                try
                {
                    // RegionInfo throws for a null or unknown code. The empty catch below turns
                    // that into the plain Name.
                    var region = new RegionInfo(Iso2);
                    if (region != null)
                    {
                        // An empty native name also falls back to Name.
                        return string.IsNullOrEmpty(region.NativeName) ? Name : region.NativeName;
                    }
                }
                catch
                {
                }
                return Name;
            }
        }
    }
}

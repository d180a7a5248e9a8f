using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Country list.
	/// </summary>
	public class CountryList
	{
		/// <summary>
		/// Gets or sets the countries.
		/// </summary>
		/// <value>The countries.</value>
		[JsonProperty ("countries")]
		public List<Country> Countries { get; set; }

		/// <summary>
		/// Gets or sets the server time.
		/// </summary>
		/// <value>The server time.</value>
		[JsonProperty ("serverTime")]
		public DateTime ServerTime { get; set; }
	}
}

using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Store list.
	/// </summary>
	public class StoreList
	{
		/// <summary>
		/// Gets or sets the stores found.
		/// </summary>
		/// <value>The stores.</value>
		[JsonProperty ("stores")]
		public List<Store> Stores { get; set; }

		/// <summary>
		/// Gets or sets the number of stores found in the search.
		/// </summary>
		/// <value>The search count.</value>
		[JsonProperty ("searchCount")]
		public int SearchCount { get; set; }

		/// <summary>
		/// Gets or sets the number of stores in database since last update.
		/// </summary>
		/// <value>The total count.</value>
		[JsonProperty ("totalCount")]
		public int TotalCount { get; set; }

		/// <summary>
		/// Gets or sets the number of new stores since last update.
		/// </summary>
		/// <value>The new count.</value>
		[JsonProperty ("newCount")]
		public int NewCount { get; set; }

		/// <summary>
		/// Gets or sets the server time.
		/// </summary>
		/// <value>The server time.</value>
		[JsonProperty ("serverTime")]
		public DateTime ServerTime { get; set; }
	}
}

/*
 * Describes one feed read from JSON: its id, name, icon, type and url strings plus the nested
 * items array, with Id indexed for SQLite-Net lookups.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using com.torrolix.mobile.core.SAL;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL {

	public class Feed: BusinessEntityBase, IRemoteObject {

		[JsonProperty("id"), Indexed]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("icon")]
		public string Icon { get; set; }

		/// <summary>
		/// Type is a plain string here, so any value the JSON carries is kept as is.
		/// </summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("url")]
		public string Url { get; set; }

		[JsonProperty("items")]
		public List<FeedItem> Items { get; set; }

	}
}

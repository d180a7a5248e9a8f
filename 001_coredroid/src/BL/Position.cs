/*
 * Stores a latitude, longitude and type label for a store. The coordinates are nullable so missing
 * values stay null, and StoreId links the row to its store locally.
 */
using System;
using SQLiteNetExtensions.Attributes;
using SQLite.Net.Attributes;
using Newtonsoft.Json;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	public class Position : BusinessEntityBase, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("lat")]
		public double? Lat { get; set; }

		[JsonProperty("lng")]
		public double? Lng { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[ForeignKey(typeof(Store))]
		[JsonIgnore]
		public int StoreId { get; set; }
	}
}

/*
 * Describes one store offer as read from JSON and stored through SQLite-Net. It holds a validity
 * window, optional view and redemption times, and a status read as an enum name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL {
	public class Offer : BusinessEntityBase, IRemoteObject, IStatusObject {

		[JsonProperty("id"), Indexed]
		public string Id { get; set; }

		[JsonProperty("header")]
		public string Header { get; set; }

		[JsonProperty("text")]
		public string Text { get; set; }

		[JsonProperty("storeId")]
		public string StoreId { get; set; }

		[JsonProperty("storeName")]
		public string StoreName { get; set; }

		[JsonProperty("storeLogoUrl")]
		public string StoreLogoUrl { get; set; }

		[JsonProperty("validFrom")]
		public DateTime ValidFrom { get; set; }

		[JsonProperty("validTo")]
		public DateTime ValidTo { get; set; }

		/// <summary>
		/// ViewDate and Redemption are nullable, so a JSON null or a missing key leaves them null
		/// rather than DateTime.MinValue as for the other dates.
		/// </summary>
		[JsonProperty("viewDate")]
		public DateTime? ViewDate { get; set; }

		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }

		[JsonProperty("redemption")]
		public DateTime? Redemption { get; set; }

		[JsonProperty("dateCreated")]
		public DateTime DateCreated { get; set; }

		[JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
		public StatusType Status { get; set; }
	}
}

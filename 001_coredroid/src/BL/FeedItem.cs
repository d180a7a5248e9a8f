/*
 * Describes one feed entry as read from JSON, whose Type selects among the kinds in FeedItemType.
 * It also has a Tag slot that neither JSON nor SQLite-Net touches.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL {
	public class FeedItem : BusinessEntityBase, IRemoteObject {

		[JsonProperty("id"), Indexed]
		public string Id { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("objectId")]
		public string ObjectId { get; set; }

		/// <summary>
		/// StringEnumConverter reads Type from the member name, such as "OFFER", and a name not in
		/// FeedItemType makes Newtonsoft fail the deserialization.
		/// </summary>
		[JsonProperty("type"), JsonConverter(typeof(StringEnumConverter))]
		public FeedItemType Type { get; set; }

		[JsonProperty("image")]
		public string Image { get; set; }

		[JsonProperty("link")]
		public string Link { get; set; }

		[JsonProperty("date")]
		public DateTime Date { get; set; }

		/// <summary>
		/// Tag may hold any object while the item is in memory, and JsonIgnore and Ignore keep it
		/// out of both the JSON and the table.
		/// </summary>
		[JsonIgnore, Ignore]
		public object Tag { get; set; }

		#region Nested Types

		public enum FeedItemType {
			RECEIPT,
			NOTIFICATION,
			OFFER,
			WEB,
			STAMP_CARD,
			GIFT_CARD,
			BONUS_CARD
		}

		#endregion

	}
}

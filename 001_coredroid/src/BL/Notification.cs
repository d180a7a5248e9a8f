/*
 * Describes one notification as read from JSON and stored through SQLite-Net. Its status is read
 * as an enum name, and its class type is mapped onto NotificationType by
 * NotificationClassTypeJsonConverter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;
using SQLite.Net.Attributes;

namespace com.torrolix.mobile.core.BL {
	public class Notification : BusinessEntityBase, IRemoteObject, IStatusObject {

		public enum NotificationType
		{
			RECEIPT,
			UNKNOWN,
			EXPENSE
		}

		[JsonProperty("id"), Indexed]
		public string Id { get; set; }

		[JsonProperty("header")]
		public string Header { get; set; }

		[JsonProperty("text")]
		public string Text { get; set;  }
		[JsonProperty("iconUrl")]
		public string IconUrl { get; set; }
		[JsonProperty("dateCreated")]
		public DateTime DateCreated { get; set; }
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }

		[JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
		public StatusType Status { get; set; }

		/// <summary>
		/// The JSON holds a class name string here. The converter turns the two names it knows into
		/// RECEIPT or EXPENSE and any other value into UNKNOWN.
		/// </summary>
		[JsonProperty("classType"), JsonConverter(typeof(NotificationClassTypeJsonConverter))]
		public NotificationType ClassType { get; set; }
	}
}

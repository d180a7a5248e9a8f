/*
 * Wraps one response that carries a list of notifications together with the searchCount,
 * totalCount and newCount figures and the server's time, each taken from the JSON key of the same
 * name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL {

	public class NotificationList {

		[JsonProperty("notifications")]
		public List<Notification> Notifications { get; set; }

		[JsonProperty("searchCount")]
		public int SearchCount { get; set; }

		[JsonProperty("totalCount")]
		public int TotalCount { get; set; }

		[JsonProperty("newCount")]
		public int NewCount { get; set; }

		[JsonProperty("serverTime")]
		public DateTime ServerTime { get; set; }

	}
}

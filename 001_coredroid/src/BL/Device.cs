/*
 * Records one of a person's devices as exchanged with the server, including app and OS versions,
 * push settings, language and client application id.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	public class Device: BusinessEntityBase, IRemoteObject
	{
		public Device ()
		{
		}
		[IndexedAttribute, JsonProperty("id")]
		public string Id{ get; set;}
		[JsonProperty("deviceId")]
		public string DeviceId{ get; set;}
		[JsonProperty("type")]
		public string Type{ get; set;}
		[JsonProperty("appVersion")]
		public string AppVersion{ get; set;}
		[JsonProperty("acceptsPush")]
		public bool AcceptsPush{ get; set;}
		[JsonProperty("pushIdentifier")]
		public string PushIdentifier{ get; set;}
		[JsonProperty("osVersion")]
		public string OsVersion{ get; set;}
		/// <summary>
		/// PersonId exists only in the local database to link the device to its Person and is never
		/// written to JSON.
		/// </summary>
		[JsonIgnore, ForeignKey(typeof(Person))]
		public int PersonId{ get; set;}
		[JsonProperty("languageCode")]
		public string LanguageCode { get; set; }
		[JsonProperty("clientApplicationId")]
		public string ClientApplicationId { get; set; }
	}
}

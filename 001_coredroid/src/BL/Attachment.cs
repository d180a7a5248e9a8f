/*
 * Describes a file attached to a receipt: the server id, name, type and URL map to JSON fields,
 * while ReceiptId is a local SQLite foreign key kept out of JSON.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	public class Attachment: BusinessEntityBase, IRemoteObject
	{
		[IndexedAttribute, JsonProperty("id")]
		public string Id{ get; set;}
		[JsonProperty("name")]
		public string Name{ get; set;}
		[JsonProperty("type")]
		public string Type{ get; set;}
		[JsonProperty("url")]
		public string Url{ get; set;}
		[ForeignKey(typeof(Receipt)), JsonIgnore]
		public int ReceiptId{ get; set;}
	}
}

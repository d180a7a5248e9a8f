/*
 * Holds the back side of a receipt: whether it has data and its render URL come from JSON, and
 * ReceiptId links it locally to its Receipt.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class Backside: BusinessEntityBase, IRemoteObject
	{
		[IndexedAttribute, JsonProperty("id")]
		public string Id{ get; set;}
		[JsonProperty("hasData")]
		public bool HasData{ get; set;}
		[JsonProperty("renderUrl")]
		public string RenderUrl{ get; set;}
		[ForeignKey(typeof(Receipt)), JsonIgnore]
		public int ReceiptId{ get; set;}
	}
}

/*
 * Holds an accounting number and its descriptive text as received in JSON. It is stored locally
 * with integer links to its service and expense category, and those links are never sent in JSON.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class AccountingNumber : BusinessEntityBase, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("number")]
		public string Number { get; set; }

		[JsonProperty("text")]
		public string Text { get; set; }

		[ForeignKey(typeof(Service))]
		[JsonIgnore]
		public int ServiceId { get; set; }

		[ForeignKey(typeof(ExpenseCategory))]
		[JsonIgnore]
		public int CategoryId { get; set; }
	}
}

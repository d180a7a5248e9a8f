using System;

using com.torrolix.mobile.core.SAL;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Receipt transfer.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class ReceiptTransfer : BusinessEntityBase, IRemoteObject
	{

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		[Indexed, JsonProperty("id")]
		public string Id { get; set; }


		/// <summary>
		/// Gets or sets the action.
		/// </summary>
		/// <value>The action.</value>
		[JsonProperty ("action")]
		[JsonConverter (typeof(StringEnumConverter))]
		public ActionType Action { get; set; }

		/// <summary>
		/// Gets or sets the recipient email.
		/// </summary>
		/// <value>The recipient email.</value>
		[JsonProperty("recipientEmail")]
		public string RecipientEmail { get; set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		[JsonProperty("message")]
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets the receipt identifier.
		/// </summary>
		/// <value>The receipt identifier.</value>
		[ForeignKey (typeof(Receipt)), JsonIgnore]
		public int ReceiptId { get; set; }
	}
}

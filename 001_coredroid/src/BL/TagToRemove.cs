/*
 * Records a tag to be detached from a receipt or store, with equality decided by TagId alone.
 */
using System;
using SQLite.Net.Attributes;
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	public class TagToRemove : BusinessEntityBase, IEquatable<TagToRemove>, IRemoteObject
	{
		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonIgnore]
		public string TagId { get; set; }

		[ForeignKey(typeof(Receipt))]
		[JsonIgnore]
		public int ReceiptId { get; set; }

		[ForeignKey(typeof(Store))]
		[JsonIgnore]
		public int StoreId { get; set; }

		/// <summary>
		/// Copies TagId, ReceiptId, IsChanged and Identifier, leaving Id and StoreId at their
		/// defaults.
		/// </summary>
		public TagToRemove Clone()
		{
			return new TagToRemove
			{
				TagId = TagId,
				ReceiptId = ReceiptId,
				IsChanged = IsChanged,
				Identifier = Identifier,
			};
		}

		/// <summary>
		/// Null compares unequal, and two entries with the same TagId are equal whatever receipt or
		/// store they point to.
		/// </summary>
		public bool Equals(TagToRemove other)
		{
			if (other == null)
			{
				return false;
			}

			return TagId == other.TagId;
		}
	}
}

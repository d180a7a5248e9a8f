/*
 * Join row pairing a store's local key with a tag's local key.
 */
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class StoreTagIntermediate
	{
		[ForeignKey(typeof(Store))]
		public int StoreId { get; set; }

		[ForeignKey(typeof(Tag))]
		public int TagId { get; set; }
	}
}

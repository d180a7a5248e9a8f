/*
 * Join row pairing a receipt's local key with a tag's, for many-to-many links.
 */
using SQLiteNetExtensions.Attributes;

namespace com.torrolix.mobile.core.BL
{
	public class ReceiptTagIntermediate
	{
		[ForeignKey(typeof(Receipt))]
		public int ReceiptId { get; set; }

		[ForeignKey(typeof(Tag))]
		public int TagId { get; set; }
	}
}

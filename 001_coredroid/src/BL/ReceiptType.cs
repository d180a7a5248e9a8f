/*
 * Tells whether a receipt was made by the customer or by the store.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum ReceiptType
    {
        CUSTOMER_CREATED,
        STORE_CREATED
    }
}

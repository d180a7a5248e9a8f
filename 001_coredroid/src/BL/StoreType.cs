/*
 * Lists where a store comes from and its connection state, numbered 0 to 9.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum StoreType
    {
        CUSTOMER_CREATED = 0,
        WILL_BE_CONNECTED = 1,
        CONNECTED = 2,
        CONNECTED_INACTIVE = 3,
        DEMO = 4,
        FOURSQUARE = 5,
        CASH_REGISTER_DEMO = 6,
        ONLINE = 7,
        ONLINE_INACTIVE = 8,
        COMPANY_CREATED = 9
    }

}

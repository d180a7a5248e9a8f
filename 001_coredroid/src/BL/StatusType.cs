/*
 * Gives statuses explicit numbers that do not follow declaration order.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum StatusType
    {
        NONE = 0,
        /// <summary>
        /// NEW is 17 although it is listed second, so sorting by value puts it after
        /// USED_AS_EXPENSE (16).
        /// </summary>
        NEW = 17,
        NORMAL = 1,
        ARCHIVED = 2,
        DELETED = 3,
        ACCEPTED = 4,
        REJECTED = 5,
        PENDING = 6,
        TRANSFER = 7,
        CANCELED = 8,
        SEND = 9,
        SENT = 10,
        APPROVED = 11,
        APPROVAL = 12,
        ERROR = 13,
        READY_TO_SEND = 14,
        PAID = 15,
        USED_AS_EXPENSE = 16,
        PREPERATION = 18
    }
}

/*
 * Gives an object a readable and writable StatusType Status.
 */
namespace com.torrolix.mobile.core.BL
{
    public interface IStatusObject
    {
        StatusType Status { get; set; }
    }
}

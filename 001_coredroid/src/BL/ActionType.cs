/*
 * Lists the two action kinds, HAND_OVER and TAKE_BACK.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum ActionType
    {
        HAND_OVER,
        TAKE_BACK
    }
}

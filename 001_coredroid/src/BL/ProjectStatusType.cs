/*
 * Lists the three stages a project's status can take.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum ProjectStatusType
    {
        NOTSTARTED,
        ONGOING,
        COMPLETED
    }

}

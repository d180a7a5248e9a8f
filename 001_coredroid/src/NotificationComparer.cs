/*
 * Orders notifications newest first: Compare returns -1 when the first was created later, 1 when
 * earlier, 0 for equal DateCreated.
 */
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core
{
    public class NotificationComparer : Comparer<Notification>
    {
        public override int Compare(Notification notification1, Notification notification2)
        {
            if (notification1.DateCreated > notification2.DateCreated)
            {
                return -1;
            }
            else if (notification1.DateCreated < notification2.DateCreated)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}

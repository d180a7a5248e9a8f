/*
 * Reads notifications as a full list, a page by offset and maximum count, a single item by int or
 * string id, or a count, and updates them singly or in bulk.
 */
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface INotificationManager
    {
        IList<Notification> GetNotifications();
        IList<Notification> GetNotifications(int offset, int max);
        Notification GetNotification(int id);
        Notification GetNotification(string id);
        int GetNotificationCount();
        void UpdateNotification(Notification notification);
        void UpdateNotifications(List<Notification> notifications);
    }
}

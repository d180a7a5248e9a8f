/*
 * Reads and updates notifications by forwarding calls to DataManager, and keeps the person's
 * NotificationCount in step when notifications are marked DELETED. Callers reach it through
 * NotificationManagerFactory.GetManager, whose shared NotificationManagerImpl forwards to the
 * static NotificationManager. Updates save the notifications first and only then read and write
 * the person, so a null person skips the count change but keeps the saved data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core.DAL;

namespace com.torrolix.mobile.core.BL
{
	static class NotificationManager
	{
		public static IList<Notification> GetNotifications ()
		{
			// ToList copies the DataManager result into a list so callers get an indexable IList.
			return DataManager.GetNotifications ().ToList ();
		}

		public static IList<Notification> GetNotifications (int offset, int max)
		{
			return DataManager.GetNotifications (offset, max).ToList ();
		}

		public static int GetNotificationCount ()
		{
			return DataManager.GetNotificationCount ();
		}

		public static Notification GetNotification (int identifier)
		{
			return DataManager.GetNotification (identifier);
		}

		public static Notification GetNotification (string identifier)
		{
			return DataManager.GetNotification (identifier);
		}

		/// <summary>
		/// Saves one notification and lowers NotificationCount by one if it is DELETED; unlike the
		/// batch path it takes no upload lock and leaves a NONE status unchanged.
		/// </summary>
		public static void UpdateNotification (Notification notification)
		{
			notification.IsChanged = true;
			DataManager.SaveNotification (notification);
			if (notification.Status == StatusType.DELETED) {
				Person person = PersonManager.GetPerson ();
				if (person != null) {
					person.NotificationCount--;
					PersonManager.UpdatePerson (person, false, false, true, true);
				}
			}
		}

		/// <summary>
		/// Example: two DELETED entries and one NONE entry give deletedCount 2, the NONE becomes
		/// NORMAL, and a NotificationCount of 10 drops to 8. An empty list leaves deletedCount at
		/// 0, but the person is still read and passed to UpdatePerson.
		/// </summary>
		public static void UpdateNotifications (List<Notification> notifications)
		{
			int deletedCount = 0;
			foreach (var notification in notifications) {
				// Locks each notification's Identifier for UploadType.Notifications before it is
				// changed or saved.
				UploadManagerFactory.GetManager().Lock(notification.Identifier, UploadType.Notifications);
				notification.IsChanged = true;
				if (notification.Status == StatusType.NONE) {
					notification.Status = StatusType.NORMAL;
				}
				if (notification.Status == StatusType.DELETED) {
					deletedCount++;
				}
			}
			// One save after the loop stores the NORMAL status set above.
			DataManager.SaveNotifications (notifications);
			Person person = PersonManager.GetPerson ();
			if (person != null) {
				person.NotificationCount -= deletedCount;
				PersonManager.UpdatePerson (person, false, false, true, true);
			}
		}
	}

	class NotificationManagerImpl : INotificationManager
	{
		public IList<Notification> GetNotifications ()
		{
			return NotificationManager.GetNotifications();
		}

		public IList<Notification> GetNotifications (int offset, int max)
		{
			return NotificationManager.GetNotifications(offset, max);
		}

		public int GetNotificationCount ()
		{
			return NotificationManager.GetNotificationCount ();
		}

		public void UpdateNotification (Notification notification)
		{
			NotificationManager.UpdateNotification (notification);
		}

		public void UpdateNotifications (List<Notification> notifications)
		{
			NotificationManager.UpdateNotifications (notifications);
		}

		public Notification GetNotification (int id)
		{
			return NotificationManager.GetNotification (id);
		}

		public Notification GetNotification (string id)
		{
			return NotificationManager.GetNotification (id);
		}
	}

	/// <summary>
	/// Every member throws NotImplementedException.
	/// </summary>
	class NotificationManagerImplMock : INotificationManager
	{
		public IList<Notification> GetNotifications ()
		{
			throw new NotImplementedException ();
		}

		public IList<Notification> GetNotifications (int offset, int max)
		{
			throw new NotImplementedException ();
		}

		public int GetNotificationCount ()
		{
			throw new NotImplementedException ();
		}

		public void UpdateNotification (Notification notification)
		{
			throw new NotImplementedException ();
		}

		public void UpdateNotifications (List<Notification> notifications)
		{
			throw new NotImplementedException ();
		}

		public Notification GetNotification (int id)
		{
			throw new NotImplementedException ();
		}

		public Notification GetNotification (string id)
		{
			throw new NotImplementedException ();
		}
	}

	class NotificationManagerFactory
	{
		/// <summary>
		/// Set once by the static constructor and returned as is by GetManager, so all callers
		/// share one instance.
		/// </summary>
		private static INotificationManager _manager;

		//Constructor
		static NotificationManagerFactory ()
		{
			_manager = new NotificationManagerImpl ();
		}

		public static INotificationManager GetManager ()
		{
			return _manager;
		}
	}
}

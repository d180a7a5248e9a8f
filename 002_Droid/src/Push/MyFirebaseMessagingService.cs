/*
 * Receives Firebase push messages and handles them according to whether the app process is in the
 * foreground. In the background, a message with text, targetSubType, targetType and targetObjectId
 * becomes a system notification; tapping it relaunches the app with those values as intent extras.
 * In the foreground, any text is shown as a toast on the main thread. Both paths then start the
 * same two core syncs. The exception is a background message missing any of the four keys, which
 * is dropped without syncing.
 */
using Android.Support.V4.App;
using Firebase.Iid;
using Firebase.Messaging;
using System;
using com.torrolix.mobile.core;
using Android.Media;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using com.torrolix.mobile.resources;
using Android.Runtime;

namespace com.torrolix.mobile.droid.Push
{
	/// <summary>
	/// Registered for the Firebase messaging event, so the platform routes incoming messages to
	/// OnMessageReceived.
	/// </summary>
	[Service]
	[IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class MyFirebaseMessagingService : FirebaseMessagingService
	{
		const string TAG = "MyFirebaseMsgService";

		string refreshedToken = FirebaseInstanceId.Instance.Token;
		public string NOTIFICATION_CHANNEL_ID = Android.App.Application.Context.PackageName;

		public override void OnMessageReceived(RemoteMessage message)
		{
			if (isApplicationInTheBackground())
			{
				// All four keys are required because SendNotification writes each one into the
				// launch intent and uses targetSubType as the resource key for the title.
				if (message.Data.ContainsKey("text") && message.Data.ContainsKey("targetSubType") && message.Data.ContainsKey("targetType") && message.Data.ContainsKey("targetObjectId"))
				{
					this.SendNotification(message.Data["text"], message.Data["targetSubType"], message.Data["targetType"], message.Data["targetObjectId"]);
					CoreFacade.Instance.Sync(1, true);
					CoreFacade.Instance.Sync(8192);		
				}
				return;
			}
			else{
				if (message.Data.ContainsKey("text"))
					ShowMessage(message.Data["text"]);
				// Foreground messages trigger the syncs even when they carry no text.
				CoreFacade.Instance.Sync(1, true);
				CoreFacade.Instance.Sync(8192);
			}
		}

		void ShowMessage(string message)
		{
			// Firebase delivers messages off the main thread, so the toast is posted to the main
			// looper.
			Handler mainLoop = new Handler(Looper.MainLooper);
			Java.Lang.Runnable runnable = new Java.Lang.Runnable(() =>
			{
				Toast.MakeText(this.ApplicationContext, message, ToastLength.Long).Show();
			});
			mainLoop.Post(runnable);
		}

		bool isApplicationInTheBackground()
		{
		// GetMyMemoryState fills the passed info for this process. Any importance other than
		// Foreground, such as Visible or Service, counts as background here.
		ActivityManager.RunningAppProcessInfo myProcess = new ActivityManager.RunningAppProcessInfo();
		ActivityManager.GetMyMemoryState(myProcess);
		return myProcess.Importance != Importance.Foreground;
		}
		
		void SendNotification(string body, string targetSubType, string targetType, string targetObjectId)
		{
			Intent intent = ApplicationContext.PackageManager.GetLaunchIntentForPackage(Application.Context.PackageName);

			// ClearTop clears any activities above an existing instance of the launch activity
			// instead of stacking a new one.
			intent.AddFlags(ActivityFlags.ClearTop);
			Bundle b = new Bundle();
			b.PutString(com.torrolix.mobile.droid.Application.Constants.PARAM_NOTIFICATION_TARGET_OBJECTIDS, targetObjectId);
			b.PutString(com.torrolix.mobile.droid.Application.Constants.PARAM_NOTIFICATION_TARGET_SUBTYPE, targetSubType);
			b.PutString(com.torrolix.mobile.droid.Application.Constants.PARAM_NOTIFICATION_TARGET_TYPE, targetType);
			b.PutBoolean(com.torrolix.mobile.droid.Application.Constants.PARAM_NOTIFICATION_SHOW_TODOS, true);
			b.PutString("text", body);
			intent.PutExtras(b);
			// The random id serves as both the notification id and the PendingIntent request code.
			// Each notification therefore gets its own PendingIntent, and UpdateCurrent does not
			// replace the extras of an earlier notification.
			int notificationId = new Random().Next();
			PendingIntent pendingIntent = PendingIntent.GetActivity(ApplicationContext, notificationId, intent, PendingIntentFlags.UpdateCurrent);

			var notificationManager = (NotificationManager)GetSystemService(NotificationService);
			// EXPENSE targets go to channel "4" and all others to channel "3". This local hides
			// the field of the same name.
			string NOTIFICATION_CHANNEL_ID = (targetType == "EXPENSE") ? "4" : "3";
			var notificationBuilder = new NotificationCompat.Builder(this, NOTIFICATION_CHANNEL_ID)
				.SetAutoCancel(true)
				.SetDefaults((int)NotificationDefaults.All)
				.SetContentTitle(StringResourceAccessor.GetString(targetSubType))
				.SetContentText(body)
				.SetSmallIcon(Resource.Drawable.notification)
				.SetContentIntent(pendingIntent);

			notificationManager.Notify(notificationId, notificationBuilder.Build());
		}
	}
}

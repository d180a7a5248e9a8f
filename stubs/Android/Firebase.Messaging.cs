// Stand-in for Firebase.Messaging (the messaging service the host hands push messages to).
using System.Collections.Generic;
using Android.Content;

namespace Firebase.Messaging
{
	public class FirebaseMessaging : Java.Lang.Object
	{
		public const string InstanceIdScope = "FCM";
	}

	public class FirebaseMessagingService : ContextWrapper
	{
		public virtual void OnMessageReceived(RemoteMessage message) { }
	}

	public sealed class RemoteMessage : Java.Lang.Object
	{
		internal RemoteMessage(IDictionary<string, string> data) { Data = data; }
		public IDictionary<string, string> Data { get; }
	}
}

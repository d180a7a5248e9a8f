// Stand-in for Firebase.Iid (the instance id: a fixed token for this device).
using Android.Content;

namespace Firebase.Iid
{
	public class FirebaseInstanceId : Java.Lang.Object
	{
		const string DeviceToken = "torrolix-device-token";
		bool deleted;
		public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();
		public string Token => deleted ? null : DeviceToken;
		public string GetToken(string authorizedEntity, string scope) { deleted = false; return DeviceToken; }
		public void DeleteInstanceId() => deleted = true;
	}

	// Firebase services are plain contexts here (Android.App.Service is not declared: the app's BL has its own Service).
	public class FirebaseInstanceIdService : ContextWrapper
	{
		public virtual void OnTokenRefresh() { }
	}
}

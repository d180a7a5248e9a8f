using Android.App;
using Firebase.Iid;
using Android.Util;



namespace com.torrolix.mobile.droid.Push
{
	/// <summary>
	/// The intent filter lets the system deliver Firebase token-refresh events to this service.
	/// </summary>
	[Service]
	[IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class MyFirebaseIIDService : FirebaseInstanceIdService
	{
		const string TAG = "MyFirebaseIIDService";
		// Called when a new token is issued; the server is told at once so pushes reach the new
		// token.
		public override void OnTokenRefresh()
		{
			var refreshedToken = FirebaseInstanceId.Instance.Token;
			Log.Debug(TAG, "Refreshed token: " + refreshedToken);
			SendRegistrationToServer(refreshedToken);

		}

		void SendRegistrationToServer(string token)
		{
			FCMRegister.Register(global::com.torrolix.mobile.droid.Application.TheApplication.ApplicationContext, token);
		}

		/// <summary>
		/// Gets the current token
		/// </summary>
		/// <returns>The user token</returns>
		public static string GetToken()
		{
			var token = "";

			// Any failure reading the token is swallowed, so callers get an empty string instead
			// of an exception.
			try
			{
				token = FirebaseInstanceId.Instance.Token;

			}
			catch
			{
			}

			return token;
		}


		/// <summary>
		/// Gets the important data needed for mobile params
		/// </summary>
		/// <param name="osVersion">Mobile OS</param>
		/// <param name="deviceId">Mobile device id</param>
		/// <returns>Returns the application version</returns> 
		public static string GetMobileParams(out string osVersion, out string deviceId, Android.Content.Context ctx)
		{
			string appVersion = ctx.PackageManager.GetPackageInfo(ctx.PackageName, 0).VersionName;
			osVersion = string.Format("{0} {1}", Android.OS.Build.Model, Android.OS.Build.VERSION.Release);
			deviceId = Android.Provider.Settings.Secure.GetString(ctx.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

			return appVersion;
		}
	}

}

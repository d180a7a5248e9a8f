using Firebase.Iid;
using Android.Util;

using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid.Push
{
	public class FCMRegister
	{
		/// <summary>
		/// Sends the token to the server together with the app version, the device model and OS
		/// release, and the device id.
		/// </summary>
		public static void Register(Android.Content.Context context, string token)
		{
			string osVersion, deviceId;
			var appVersion = GetMobileParams(out osVersion, out deviceId, context);
			Utilities.UpdateDeviceInfo(appVersion, osVersion, deviceId, token);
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
			// Model and release are joined by a space, so "Pixel 4" and "10" give "Pixel 4 10".
			osVersion = string.Format("{0} {1}", Android.OS.Build.Model, Android.OS.Build.VERSION.Release);
			deviceId = Android.Provider.Settings.Secure.GetString(ctx.ContentResolver, Android.Provider.Settings.Secure.AndroidId);

			return appVersion;
		}

	}
}

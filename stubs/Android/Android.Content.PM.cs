// Stand-in for Android.Content.PM (package manager, package and activity info, permission and orientation enums).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Host;

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();
		public const string FeatureCamera = "android.hardware.camera", FeatureCameraFlash = "android.hardware.camera.flash", FeatureCameraAutofocus = "android.hardware.camera.autofocus";
		// Installed: the app, and Google Play services (which this stand-in also stands in for).
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			if (packageName == "com.google.android.gms") return new PackageInfo { PackageName = packageName, VersionName = "1.0", VersionCode = 1 };
			if (packageName != Device.PackageName) throw new NameNotFoundException(packageName);
			return new PackageInfo { PackageName = packageName, VersionName = Device.VersionName, VersionCode = Device.VersionCode };
		}
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => GetPackageInfo(packageName, (int)flags);
		// Only the app's own activities are known: an explicit intent resolves to its class, an implicit one to nothing.
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags) =>
			intent.ComponentType == null ? new List<ResolveInfo>() : new List<ResolveInfo> { new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = Device.PackageName, Name = intent.ComponentType.FullName } } };
		public bool HasSystemFeature(string name) => true;
		// The app's launcher activity (marked MainLauncher), as the launcher starts it.
		public Intent GetLaunchIntentForPackage(string packageName)
		{
			var type = packageName != Device.PackageName ? null : AppResources.Resource?.Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<App.ActivityAttribute>()?.MainLauncher == true);
			return type == null ? null : new Intent(App.Application.Context, type) { Action = "android.intent.action.MAIN" }.AddCategory("android.intent.category.LAUNCHER");
		}
		public class NameNotFoundException : Util.AndroidException { internal NameNotFoundException(string name) : base(name) { } }
	}

	public class PackageInfo : Java.Lang.Object
	{
		internal string PackageName { get; set; }
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
		public long LongVersionCode => VersionCode;
	}

	public enum PackageInfoFlags { Activities = 1 }

	public class ResolveInfo : Java.Lang.Object { public ActivityInfo ActivityInfo { get; set; } }
	public class ActivityInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string Name { get; set; }
	}

	public enum Permission { Denied = -1, Granted = 0 }
	public enum ScreenOrientation { Landscape = 0, Portrait = 1, SensorLandscape = 6, SensorPortrait = 7 }
}

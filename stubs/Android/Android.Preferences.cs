// Stand-in for Android.Preferences (preference screens and the default shared preferences).
using Android.Content;

namespace Android.Preferences
{
	public class PreferenceManager : Java.Lang.Object
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(Host.Device.PackageName + "_preferences", FileCreationMode.Private);
	}
}

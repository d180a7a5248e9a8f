// Stand-in for Android.Provider (contacts and media store names, settings actions, the device id).
using Android.Content;

namespace Android.Provider
{
	public sealed class ContactsContract : Java.Lang.Object
	{
		public class Contacts : Java.Lang.Object
		{
			public static Net.Uri ContentUri { get; } = Net.Uri.Parse("content://com.android.contacts/contacts");
		}
		public class CommonDataKinds : Java.Lang.Object
		{
			public class Email : Java.Lang.Object
			{
				public const string ContentType = "vnd.android.cursor.dir/email_v2";
				public static Net.Uri ContentUri { get; } = Net.Uri.Parse("content://com.android.contacts/data/emails");
			}
			public class Phone : Java.Lang.Object
			{
				public class InterfaceConsts : Java.Lang.Object { public const string Data1 = "data1"; }
			}
		}
	}

	public sealed class MediaStore : Java.Lang.Object
	{
		public sealed class Images : Java.Lang.Object
		{
			public class ImageColumns : Java.Lang.Object { public const string Data = "_data"; }
		}
	}

	public sealed class Settings : Java.Lang.Object
	{
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
		public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
		public sealed class Secure : Java.Lang.Object
		{
			public const string AndroidId = "android_id";
			/// <summary>
			/// Ignores the resolver: AndroidId gives one fixed id and other names null, unlike
			/// Android, which reads them from the settings provider.
			/// </summary>
			public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? "0123456789abcdef" : null;
		}
	}
}

// Stand-in for the Android namespace (framework resource ids, as in framework-res, and manifest permission names).
namespace Android
{
	public sealed class Resource : Java.Lang.Object
	{
		public sealed class Attribute : Java.Lang.Object { public const int StateChecked = 0x010100a0, StatePressed = 0x010100a7; }
		public sealed class Id : Java.Lang.Object
		{
			public const int Content = 0x01020002, List = 0x0102000a, Home = 0x0102002c;
			// Not public on Android; the code finds it with GetIdentifier (the text field inside a SearchView).
			internal const int SearchSrcText = 0x0102040b;
		}
		public sealed class String : Java.Lang.Object { public const int Ok = 0x0104000a; }
		public sealed class Color : Java.Lang.Object
		{
			public const int Black = 0x0106000c, HoloBlueLight = 0x01060012, HoloGreenLight = 0x01060014, HoloRedLight = 0x01060016, HoloOrangeLight = 0x01060018, HoloPurple = 0x0106001a;
		}
		public sealed class Drawable : Java.Lang.Object { public const int IcMenuGallery = 0x0108003f, IcMenuSearch = 0x0108004f; }
	}

	public sealed class Manifest : Java.Lang.Object
	{
		public sealed class Permission : Java.Lang.Object
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION", Camera = "android.permission.CAMERA",
				WriteContacts = "android.permission.WRITE_CONTACTS", WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
		}
	}
}

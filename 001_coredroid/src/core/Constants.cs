namespace com.torrolix.mobile.core
{
	public class Constants
	{
		// Set from the device's language by the app (MainActivity); English until then.
		public static string DEVICE_LANG = "en_GB";
		public static string TWO_LETTER_DEVICE_LANG = "en";
	}
}

// Stand-in for Firebase (FirebaseApp and its options).
using Android.Content;

namespace Firebase
{
	public class FirebaseApp : Java.Lang.Object
	{
		static FirebaseApp instance;
		public static FirebaseApp InitializeApp(Context context) => instance ??= new FirebaseApp();
		public FirebaseOptions Options { get; } = new FirebaseOptions();
	}
	public sealed class FirebaseOptions : Java.Lang.Object
	{
		/// <summary>
		/// This stub gives a fixed value, while Firebase gives the sender id of the project the app
		/// is configured with.
		/// </summary>
		public string GcmSenderId => "000000000000";
	}
}

// Stand-in for Android.Gms.Common (the result of a failed Play services connection).
using Android.App;

namespace Android.Gms.Common
{
	public class ConnectionResult : Java.Lang.Object
	{
		internal ConnectionResult(int errorCode) { ErrorCode = errorCode; }
		public int ErrorCode { get; }
		public bool HasResolution => false;
		public void StartResolutionForResult(Activity activity, int requestCode) { }
	}
}

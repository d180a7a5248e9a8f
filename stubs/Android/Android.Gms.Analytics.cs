// Stand-in for Android.Gms.Analytics (Google Analytics: trackers accept hits and send nothing).
using System.Collections.Generic;
using Android.Content;

namespace Android.Gms.Analytics
{
	public sealed class GoogleAnalytics : Java.Lang.Object
	{
		static readonly GoogleAnalytics instance = new GoogleAnalytics();
		public static GoogleAnalytics GetInstance(Context context) => instance;
		public void SetLocalDispatchPeriod(int dispatchPeriodInSeconds) { }
	}

	public class Tracker : Java.Lang.Object
	{
		internal string ScreenName { get; private set; }
		public void SetScreenName(string screenName) => ScreenName = screenName;
		public void EnableExceptionReporting(bool enable) { }
		/// <summary>
		/// The hit is dropped, where the real tracker queues it for dispatch.
		/// </summary>
		public void Send(IDictionary<string, string> @params) { }
	}
}

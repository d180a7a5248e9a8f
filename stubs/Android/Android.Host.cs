// The device state the host drives (no Android counterpart): data folder, UI queue, started activities, toasts, windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Torrolix.Device")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Torrolix.Tests")]

namespace Android.Host
{
	sealed class ActivityStart
	{
		public ActivityStart(Java.Lang.Object source, Content.Intent intent, int requestCode) { Source = source; Intent = intent; RequestCode = requestCode; }
		public Java.Lang.Object Source { get; }
		public Content.Intent Intent { get; }
		public int RequestCode { get; }
	}

	static class Device
	{
		public static string Folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".torrolix-device");
		public static string PackageName = "com.torrolix.mobile.droid";
		public static string VersionName = "1.0";
		public static int VersionCode = 1;
		public static int SdkInt = 28;
		public static Thread UiThread;
		public static bool IsUiThread => UiThread == null || Thread.CurrentThread == UiThread;
		public static bool Connected = true;
		// Where the device is; null until the host sets a position.
		public static Locations.Location Location;
		// Activities asked for (StartActivity/StartActivityForResult), in order; the host takes them from here.
		public static readonly List<ActivityStart> Started = new List<ActivityStart>();
		// Raw resource values by id (string, color "#AARRGGBB", integer), filled from the app's values XML.
		public static readonly Dictionary<int, string> ResourceValues = new Dictionary<int, string>();
		// Set by a camera waiting for a picture; the host calls it with the photo's bytes.
		public static Action<byte[]> PendingPhoto;
		// Set by a barcode scanner waiting for a code; the host calls it with the code (null: cancelled).
		public static Action<string> PendingScan;
		public static readonly List<string> Toasts = new List<string>();
		// Shown dialogs and popups, topmost last.
		public static readonly List<Java.Lang.Object> Windows = new List<Java.Lang.Object>();

		static readonly List<(long due, long seq, Action action)> queue = new List<(long, long, Action)>();
		static long seq;
		public static long Clock;

		public static string Dir(string name)
		{
			var d = Path.Combine(Folder, name);
			Directory.CreateDirectory(d);
			return d;
		}

		public static void Post(Action action, long delayMillis = 0)
		{
			lock (queue) queue.Add((Clock + Math.Max(0, delayMillis), seq++, action));
		}

		// Runs queued actions in due order (delayed ones advance the clock) until none is left; returns how many ran.
		public static int RunPending()
		{
			int n = 0;
			while (true)
			{
				(long due, long seq, Action action) next;
				lock (queue)
				{
					if (queue.Count == 0) return n;
					int best = 0;
					for (int i = 1; i < queue.Count; i++)
						if (queue[i].due < queue[best].due || (queue[i].due == queue[best].due && queue[i].seq < queue[best].seq)) best = i;
					next = queue[best];
					queue.RemoveAt(best);
				}
				if (next.due > Clock) Clock = next.due;
				next.action();
				n++;
			}
		}
	}
}

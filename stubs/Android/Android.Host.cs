// The device state the host drives (no Android counterpart): data folder, UI queue, the activity stack, toasts, windows, the app's resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Torrolix.Device")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Torrolix.Tests")]

namespace Android.Host
{
	sealed class ActivityStart
	{
		public ActivityStart(Java.Lang.Object source, Intent intent, int requestCode) { Source = source; Intent = intent; RequestCode = requestCode; }
		public Java.Lang.Object Source { get; }
		public Intent Intent { get; }
		public int RequestCode { get; }
		// The activity that asked: the source itself or the activity of the platform fragment that asked.
		public Activity Caller => Source switch { Activity a => a, App.Fragment f => f.Activity, _ => null };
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
		// Activities asked for (StartActivity/StartActivityForResult), in order; RunPending starts them.
		public static readonly List<ActivityStart> Started = new List<ActivityStart>();
		// The back stack: running activities, the one on screen last.
		public static readonly List<Activity> Activities = new List<Activity>();
		// Intents no activity of the app takes (other apps: browser, mail, pickers).
		public static readonly List<Intent> Outside = new List<Intent>();
		// Exceptions the app let out of a queued action (the app would crash on a phone).
		public static readonly List<Exception> Errors = new List<Exception>();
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

		public static Activity Top => Activities.LastOrDefault();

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

		// The calling thread becomes the UI thread; `await` on it continues through the queue.
		public static void BecomeUiThread()
		{
			UiThread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(new UiContext());
		}
		sealed class UiContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => Device.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state)
			{
				if (IsUiThread) { d(state); return; }
				using var done = new ManualResetEventSlim();
				Device.Post(() => { try { d(state); } finally { done.Set(); } });
				done.Wait();
			}
			public override SynchronizationContext CreateCopy() => this;
		}

		// Runs queued actions in due order (delayed ones advance the clock, up to horizonMillis ahead) and the activity changes they
		// ask for, until nothing is left to do; returns how many steps ran.
		public static int RunPending(long horizonMillis = 60000)
		{
			long horizon = Clock + horizonMillis;
			int n = 0;
			while (true)
			{
				(long due, long seq, Action action) next = default;
				bool found = false;
				lock (queue)
				{
					int best = -1;
					for (int i = 0; i < queue.Count; i++)
						if (best < 0 || queue[i].due < queue[best].due || (queue[i].due == queue[best].due && queue[i].seq < queue[best].seq)) best = i;
					if (best >= 0 && queue[best].due <= horizon) { next = queue[best]; queue.RemoveAt(best); found = true; }
				}
				if (!found)
				{
					if (!UpdateActivities()) return n;
					n++;
					continue;
				}
				if (next.due > Clock) Clock = next.due;
				Guard(next.action);
				n++;
			}
		}

		static void Guard(Action action)
		{
			try { action(); }
			catch (Exception e) { lock (Errors) Errors.Add(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
		}

		// One step of the activity manager: a requested start, or the removal of a finished activity. False when there is none.
		static bool UpdateActivities()
		{
			ActivityStart start = null;
			lock (Started) if (Started.Count > 0) { start = Started[0]; Started.RemoveAt(0); }
			if (start != null) { Guard(() => Launch(start)); return true; }
			var done = Activities.LastOrDefault(a => a.IsFinishing);
			if (done == null) return false;
			Guard(() => Remove(done));
			return true;
		}

		static void Launch(ActivityStart start)
		{
			var intent = start.Intent;
			var type = intent.ComponentType;
			if (type == null || !typeof(Activity).IsAssignableFrom(type))
			{
				lock (Outside) Outside.Add(intent);
				// The other app comes back at once, without a result.
				if (start.RequestCode >= 0) start.Caller?.DeliverResult(start.Source, start.RequestCode, Result.Canceled, null);
				return;
			}
			if ((intent.Flags & ActivityFlags.ClearTop) != 0)
			{
				int i = Activities.FindIndex(a => a.GetType() == type);
				if (i >= 0) foreach (var a in Activities.Skip(i).Reverse().ToList()) Close(a, false);
			}
			var previous = Top;
			if (previous != null && previous.LifeState == 3) previous.PerformPause();
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			activity.StartedBy = start;
			var label = type.GetCustomAttribute<ActivityAttribute>()?.Label;
			activity.Title = label != null && label.StartsWith("@string/") ? Content.Res.Resources.System.GetString(AppResources.Id("String", label.Substring(8))) : label;
			Activities.Add(activity);
			try
			{
				activity.PerformCreate(null);
				if (!activity.IsFinishing)
				{
					activity.PerformStart();
					activity.PerformResume();
				}
			}
			catch
			{
				// On a phone the app would crash; here the activity goes and the error is reported.
				activity.Finish();
				throw;
			}
			if (previous != null && previous.LifeState == 2 && !activity.IsFinishing) previous.PerformStop();
		}

		// A finished activity leaves the stack; its result goes to the one that asked, which comes back on screen if it is next.
		static void Remove(Activity done) => Close(done, true);
		static void Close(Activity done, bool resumeNext)
		{
			bool wasTop = done == Top;
			Activities.Remove(done);
			if (done.LifeState == 3) done.PerformPause();
			var start = done.StartedBy;
			var next = Top;
			if (wasTop && resumeNext && next != null && next.LifeState < 2) { next.PerformRestart(); next.PerformStart(); }
			if (start != null && start.RequestCode >= 0 && start.Caller is Activity caller && !caller.IsDestroyed)
				caller.DeliverResult(start.Source, start.RequestCode, done.ResultCode, done.ResultData);
			// An activity that finished itself on the result is not resumed (Android 9 skips resuming a finishing activity).
			if (wasTop && resumeNext && next != null && next.LifeState == 2 && !next.IsFinishing) next.PerformResume();
			if (done.LifeState == 2) done.PerformStop();
			if (done.LifeState >= 1) done.PerformDestroy();
			// Its windows go with it (Android removes them, reporting a leaked window).
			lock (Windows) Windows.RemoveAll(w => w is Dialog d && d.Context == done);
		}

		// The back key: it cancels a waiting scanner, closes the open dialog or popup, then the action mode, then goes to the activity.
		public static void Back()
		{
			var scan = PendingScan;
			if (scan != null) { PendingScan = null; scan(null); return; }
			Java.Lang.Object window;
			lock (Windows) window = Windows.LastOrDefault(w => w is Dialog || w is Widget.PopupMenu);
			if (window is Dialog d) { d.PressBack(); return; }
			if (window is Widget.PopupMenu p) { p.Dismiss(); return; }
			var top = Top;
			if (top == null) return;
			if (top.CurrentActionMode is Views.DeviceActionMode m && !m.Finished) { m.Finish(); return; }
			top.OnKeyDown(Views.Keycode.Back, new Views.KeyEvent(Views.Keycode.Back));
		}
	}

	// The app's resources: the Resource class (names and ids) and the XML copied beside the app's assembly.
	static class AppResources
	{
		static Type resource;
		static readonly Dictionary<(string kind, int id), string> names = new Dictionary<(string, int), string>();
		static bool valuesLoaded;

		// com.torrolix.mobile.droid.Resource in the loaded app.
		public static Type Resource
		{
			get
			{
				if (resource != null) return resource;
				var name = Device.PackageName + ".Resource";
				foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
					if (!a.IsDynamic && a.GetType(name, false) is Type t) return resource = t;
				return null;
			}
		}
		public static string Folder => Resource == null ? null : Path.Combine(Path.GetDirectoryName(Resource.Assembly.Location), "Resources");

		static IEnumerable<FieldInfo> Fields(Type owner, string kind) =>
			owner?.GetNestedTypes().Where(t => string.Equals(t.Name, kind, StringComparison.OrdinalIgnoreCase)).SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)) ?? new FieldInfo[0];

		// The id of a resource by kind (Id, Layout, String...) and name; app names first, then the framework's ("android:list" or "list").
		public static int Id(string kind, string name)
		{
			bool framework = name.StartsWith("android:");
			if (framework) name = name.Substring(8);
			var f = (framework ? null : Fields(Resource, kind).FirstOrDefault(x => x.Name == name))
				?? Fields(typeof(Android.Resource), kind).FirstOrDefault(x => string.Equals(x.Name, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
			return f == null ? 0 : Convert.ToInt32(f.GetRawConstantValue());
		}

		// The name of a resource id: the app's as the Resource class spells it, the framework's as "android:name".
		public static string Name(string kind, int id)
		{
			lock (names)
			{
				if (names.Count == 0)
				{
					foreach (var t in Resource?.GetNestedTypes() ?? new Type[0])
						foreach (var f in t.GetFields()) names.TryAdd((t.Name, Convert.ToInt32(f.GetRawConstantValue())), f.Name);
					foreach (var t in typeof(Android.Resource).GetNestedTypes())
						foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
							names.TryAdd((t.Name, Convert.ToInt32(f.GetRawConstantValue())), "android:" + System.Text.RegularExpressions.Regex.Replace(f.Name, "(?<=.)([A-Z])", "_$1").ToLowerInvariant());
				}
				return names.TryGetValue((kind, id), out var n) ? n : null;
			}
		}

		public static XElement Xml(string kind, int id)
		{
			var name = Name(kind == "menu" ? "Menu" : kind == "xml" ? "Xml" : "Layout", id);
			var path = name == null || Folder == null ? null : Path.Combine(Folder, kind, name + ".xml");
			return path != null && File.Exists(path) ? XElement.Load(path) : null;
		}

		// Strings, colours (as #AARRGGBB) and integers of values/*.xml, by id.
		public static void LoadValues()
		{
			lock (Device.ResourceValues)
			{
				if (valuesLoaded || Folder == null) return;
				valuesLoaded = true;
				Device.ResourceValues[Android.Resource.String.Ok] = "OK";
				var raw = new Dictionary<string, string>();
				foreach (var file in Directory.GetFiles(Path.Combine(Folder, "values"), "*.xml"))
					foreach (var e in XElement.Load(file).Elements().Where(e => e.Attribute("name") != null))
						raw[e.Name.LocalName + "/" + e.Attribute("name").Value] = e.Value;
				foreach (var kv in raw)
				{
					var v = kv.Value;
					for (int i = 0; i < 5 && v.StartsWith("@") && raw.TryGetValue(v.Substring(1), out var r); i++) v = r;
					var slash = kv.Key.IndexOf('/');
					var kind = kv.Key.Substring(0, slash);
					if (kind == "string") v = v.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
					if (kind == "color" && v.StartsWith("#"))
					{
						var h = v.Substring(1);
						h = h.Length == 3 || h.Length == 4 ? string.Concat(h.Select(c => new string(c, 2))) : h;
						v = "#" + (h.Length == 6 ? "FF" + h : h).ToUpperInvariant();
					}
					int id = Id(kind, kv.Key.Substring(slash + 1));
					if (id != 0) Device.ResourceValues[id] = v;
				}
			}
		}
	}
}

// Stand-in for Android.Content (Context, Intent, dialog interfaces, shared preferences, broadcast receivers, content resolver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Java.Lang;
using Uri = Android.Net.Uri;

namespace Android.Content
{
	public abstract class Context : Java.Lang.Object
	{
		public const string ConnectivityService = "connectivity", InputMethodService = "input_method", NotificationService = "notification",
			LocationService = "location", LayoutInflaterService = "layout_inflater";
		static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();
		protected Context() { }
		public virtual Context ApplicationContext => Application.Context;
		public virtual Resources Resources => Resources.System;
		public virtual PackageManager PackageManager => PackageManager.Instance;
		public virtual AssetManager Assets => AssetManager.Instance;
		public virtual ContentResolver ContentResolver => ContentResolver.Instance;
		public virtual string PackageName => Device.PackageName;
		public virtual Java.IO.File FilesDir => new Java.IO.File(Device.Dir("files"));
		public virtual Java.IO.File CacheDir => new Java.IO.File(Device.Dir("cache"));
		public virtual Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Device.Dir(Path.Combine("external", type ?? "")));
		internal int ThemeResId { get; private set; }
		public virtual void SetTheme(int resid) { ThemeResId = resid; }
		/// <summary>
		/// Starting an activity only adds a record to Device.Started: nothing is launched and no
		/// ActivityNotFoundException is thrown, unlike Android.
		/// </summary>
		public virtual void StartActivity(Intent intent) { Device.Started.Add(new ActivityStart(this, intent, -1)); }
		public void StartActivity(Type type) => StartActivity(new Intent(this, type));
		public virtual Java.Lang.Object GetSystemService(string name)
		{
			if (name == LayoutInflaterService) return Views.LayoutInflater.From(this);
			lock (services)
			{
				if (!services.TryGetValue(name, out var s))
				{
					s = name switch
					{
						ConnectivityService => new Net.ConnectivityManager(),
						InputMethodService => new Views.InputMethods.InputMethodManager(),
						NotificationService => new NotificationManager(),
						LocationService => new Locations.LocationManager(),
						_ => null
					};
					services[name] = s;
				}
				return s;
			}
		}
		public string GetString(int resId) => Resources.GetString(resId);
		public Graphics.Drawables.Drawable GetDrawable(int id) => Resources.GetDrawable(id);
		internal ISharedPreferences GetSharedPreferences(string name) => SharedPreferences.Get(name);
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		internal const string ActionChooser = "android.intent.action.CHOOSER", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";
		public const string ActionView = "android.intent.action.VIEW", ActionSend = "android.intent.action.SEND", ActionSendto = "android.intent.action.SENDTO",
			ActionPick = "android.intent.action.PICK", ActionGetContent = "android.intent.action.GET_CONTENT",
			ExtraStream = "android.intent.extra.STREAM", ExtraText = "android.intent.extra.TEXT", ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS", CategoryDefault = "android.intent.category.DEFAULT";
		Bundle extras;
		List<string> categories;
		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Uri uri) { Action = action; Data = uri; }
		/// <summary>
		/// The package context is ignored, while Android builds the component name from it and the
		/// class.
		/// </summary>
		public Intent(Context packageContext, Type type) { ComponentType = type; }
		// The activity (or service) class the intent names; null for an implicit intent.
		internal Type ComponentType { get; set; }
		public string Action { get; set; }
		public Uri Data { get; set; }
		public string DataString => Data?.ToString();
		public string Type { get; set; }
		internal ActivityFlags Flags { get; set; }
		internal string Package { get; set; }
		public ICollection<string> Categories => categories;
		public Bundle Extras => extras == null ? null : new Bundle(extras);
		Bundle E => extras ??= new Bundle();
		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetData(Uri data) { Data = data; Type = null; return this; }
		public Intent SetDataAndType(Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetPackage(string packageName) { Package = packageName; return this; }
		/// <summary>
		/// Categories are kept in a list, so adding one twice keeps both; Android keeps them as a
		/// set.
		/// </summary>
		public Intent AddCategory(string category) { (categories ??= new List<string>()).Add(category); return this; }
		public string ResolveType(ContentResolver resolver) => Type ?? (Data == null ? null : resolver.GetType(Data));
		public static Intent CreateChooser(Intent target, string title)
		{
			var i = new Intent(ActionChooser);
			i.PutExtra(ExtraIntent, target);
			i.PutExtra(ExtraTitle, title);
			return i;
		}
		public Intent PutExtra(string name, string value) { E.PutString(name, value); return this; }
		public Intent PutExtra(string name, bool value) { E.PutBoolean(name, value); return this; }
		public Intent PutExtra(string name, int value) { E.PutInt(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { E.PutParcelable(name, value); return this; }
		public Intent PutExtra(string name, IParcelable[] value) { E.PutParcelableArray(name, value); return this; }
		public Intent PutExtras(Bundle extras) { E.PutAll(extras); return this; }
		public Intent PutExtras(Intent src) { if (src.extras != null) E.PutAll(src.extras); return this; }
		public Intent PutStringArrayListExtra(string name, IList<string> value) { E.PutStringArrayList(name, value); return this; }
		public Intent PutIntegerArrayListExtra(string name, IList<Integer> value) { E.PutIntegerArrayList(name, value); return this; }
		public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);
		public string GetStringExtra(string name) => extras?.GetString(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
		public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);
		public IList<string> GetStringArrayListExtra(string name) => extras?.GetStringArrayList(name);
		public IList<Integer> GetIntegerArrayListExtra(string name) => extras?.GetIntegerArrayList(name);
		public int DescribeContents() => 0;
		/// <summary>
		/// Nothing is written to the parcel, unlike Android.
		/// </summary>
		public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags) { }
		public override string ToString() => "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (ComponentType != null ? "cmp=" + ComponentType.Name + " " : "") + "}";
	}

	[Flags]
	public enum ActivityFlags { NoHistory = 0x40000000, ClearTop = 0x4000000, NewTask = 0x10000000, IncludeStoppedPackages = 0x20 }

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();
		public IntentFilter(string action) { actions.Add(action); }
		internal bool HasAction(string action) => actions.Contains(action);
	}

	public class IntentSender : Java.Lang.Object
	{
		public class SendIntentException : Util.AndroidException { public SendIntentException() { } }
	}

	public class ActivityNotFoundException : Util.AndroidRuntimeException
	{
		public ActivityNotFoundException() { }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();
		/// <summary>
		/// The selection, its arguments and the sort order are ignored; Android hands them to the
		/// content provider.
		/// </summary>
		public Database.ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => Database.Cursor.For(uri, projection);
		// content:// and file:// URIs both name files of the device here (Uri.Path).
		public Stream OpenInputStream(Uri uri) => File.OpenRead(uri.Path);
		/// <summary>
		/// The MIME type is guessed from the path's extension, whereas Android asks the content
		/// provider for it.
		/// </summary>
		internal string GetType(Uri uri) => Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension(Path.GetExtension(uri.Path ?? "").TrimStart('.').ToLowerInvariant());
	}

	public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

	public class DialogClickEventArgs : EventArgs
	{
		internal DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public interface IDialogInterface : IJavaObject { }
	public interface IDialogInterfaceOnClickListener : IJavaObject { void OnClick(IDialogInterface dialog, int which); }
	public interface IDialogInterfaceOnCancelListener : IJavaObject { void OnCancel(IDialogInterface dialog); }
	public interface IDialogInterfaceOnDismissListener : IJavaObject { void OnDismiss(IDialogInterface dialog); }
	public interface IDialogInterfaceOnShowListener : IJavaObject { void OnShow(IDialogInterface dialog); }

	public interface ISharedPreferences : IJavaObject
	{
		ISharedPreferencesEditor Edit();
		bool GetBoolean(string key, bool defValue);
		string GetString(string key, string defValue);
		int GetInt(string key, int defValue);
		float GetFloat(string key, float defValue);
		bool Contains(string key);
		void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
		void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
	}
	public interface ISharedPreferencesEditor : IJavaObject
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor Clear();
		bool Commit();
		void Apply();
	}
	public interface ISharedPreferencesOnSharedPreferenceChangeListener : IJavaObject
	{
		void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
	}

	// Preferences kept as one JSON file per name under the device folder's shared_prefs.
	sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();
		readonly string path;
		readonly Dictionary<string, object> values;
		SharedPreferences(string path)
		{
			this.path = path;
			values = new Dictionary<string, object>();
			if (File.Exists(path))
				foreach (var p in System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
					values[p.Name] = p.Value.ValueKind switch
					{
						System.Text.Json.JsonValueKind.String => p.Value.GetString(),
						System.Text.Json.JsonValueKind.True => true,
						System.Text.Json.JsonValueKind.False => false,
						System.Text.Json.JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? (object)l : p.Value.GetDouble(),
						_ => null
					};
		}
		public static SharedPreferences Get(string name)
		{
			var path = Path.Combine(Device.Dir("shared_prefs"), name + ".json");
			lock (all) { if (!all.TryGetValue(path, out var p)) all[path] = p = new SharedPreferences(path); return p; }
		}
		T Read<T>(string key, T def, Func<object, T> conv) { lock (values) return values.TryGetValue(key, out var v) && v != null ? conv(v) : def; }
		public bool GetBoolean(string key, bool defValue) => Read(key, defValue, v => (bool)v);
		/// <summary>
		/// GetString, GetInt and GetFloat convert a value stored under another type (a stored true
		/// read as a string gives "True"), where Android throws ClassCastException.
		/// </summary>
		public string GetString(string key, string defValue) => Read(key, defValue, v => v.ToString());
		public int GetInt(string key, int defValue) => Read(key, defValue, Convert.ToInt32);
		public float GetFloat(string key, float defValue) => Read(key, defValue, Convert.ToSingle);
		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners = new List<ISharedPreferencesOnSharedPreferenceChangeListener>();
		public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) { lock (listeners) listeners.Add(listener); }
		public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener) { lock (listeners) listeners.Remove(listener); }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			bool clear;
			public Editor(SharedPreferences prefs) { this.prefs = prefs; }
			ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, (long)value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, (double)value);
			public ISharedPreferencesEditor Clear() { clear = true; return this; }
			/// <summary>
			/// Apply writes the file at once on the calling thread, while Android updates memory at
			/// once and writes in the background.
			/// </summary>
			public void Apply() => Commit();
			public bool Commit()
			{
				string json;
				var keys = new List<string>();
				lock (prefs.values)
				{
					if (clear) prefs.values.Clear();
					// A key put with the value it already has is not changed: its listeners hear nothing of it.
					foreach (var c in changes)
					{
						if (prefs.values.TryGetValue(c.Key, out var old) ? Equals(old, c.Value) : c.Value == null) continue;
						keys.Add(c.Key);
						if (c.Value == null) prefs.values.Remove(c.Key); else prefs.values[c.Key] = c.Value;
					}
					json = System.Text.Json.JsonSerializer.Serialize(prefs.values);
				}
				changes.Clear();
				clear = false;
				File.WriteAllText(prefs.path, json);
				// The listeners hear of each changed key on the UI thread.
				List<ISharedPreferencesOnSharedPreferenceChangeListener> listeners;
				lock (prefs.listeners) listeners = prefs.listeners.ToList();
				if (listeners.Count > 0 && keys.Count > 0)
				{
					Action tell = () => { foreach (var k in keys) foreach (var l in listeners) l.OnSharedPreferenceChanged(prefs, k); };
					if (Device.IsUiThread) tell(); else Device.Post(tell);
				}
				// A failed write throws from File.WriteAllText, so this never gives false as
				// Android does.
				return true;
			}
		}
	}
}

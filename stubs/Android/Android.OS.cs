// Stand-in for Android.OS (Bundle, Parcel, Looper/Handler on the device's UI queue, Build, Environment).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Host;
using Android.Runtime;
using Java.Lang;

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();
		public Bundle() { }
		internal Bundle(Bundle b) { PutAll(b); }
		internal void PutAll(Bundle b) { foreach (var kv in b.map) map[kv.Key] = kv.Value; }
		internal bool ContainsKey(string key) => map.ContainsKey(key);
		internal IEnumerable<KeyValuePair<string, object>> Items => map;
		T Get<T>(string key, T def) => map.TryGetValue(key, out var v) && v is T t ? t : def;
		public Java.Lang.Object Get(string key) => map.TryGetValue(key, out var v) ? v switch { null => null, Java.Lang.Object o => o, string s => s, int i => i, _ => new Java.Lang.Object.Boxed(v) } : null;
		public void PutString(string key, string value) => map[key] = value;
		public string GetString(string key) => Get<string>(key, null);
		public string GetString(string key, string defaultValue) => Get<string>(key, null) ?? defaultValue;
		/// <summary>
		/// This stub converts a value of any type to its text, unlike Android, which returns null
		/// when the stored value is not a CharSequence.
		/// </summary>
		public string GetCharSequence(string key) => map.TryGetValue(key, out var v) ? v?.ToString() : null;
		public void PutBoolean(string key, bool value) => map[key] = value;
		public bool GetBoolean(string key) => Get(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);
		public void PutInt(string key, int value) => map[key] = value;
		public int GetInt(string key) => Get(key, 0);
		public int GetInt(string key, int defaultValue) => Get(key, defaultValue);
		public void PutStringArray(string key, string[] value) => map[key] = value;
		public string[] GetStringArray(string key) => Get<string[]>(key, null);
		public void PutStringArrayList(string key, IList<string> value) => map[key] = value?.ToList();
		public IList<string> GetStringArrayList(string key) => Get<List<string>>(key, null);
		public void PutIntegerArrayList(string key, IList<Integer> value) => map[key] = value?.ToList();
		public IList<Integer> GetIntegerArrayList(string key) => Get<List<Integer>>(key, null);
		public void PutBundle(string key, Bundle value) => map[key] = value;
		public Bundle GetBundle(string key) => Get<Bundle>(key, null);
		internal void PutParcelable(string key, IParcelable value) => map[key] = value;
		internal Java.Lang.Object GetParcelable(string key) => Get<Java.Lang.Object>(key, null);
		internal void PutParcelableArray(string key, IParcelable[] value) => map[key] = value;
	}

	public interface IParcelable : IJavaObject
	{
		int DescribeContents();
		void WriteToParcel(Parcel dest, ParcelableWriteFlags flags);
	}
	public interface IParcelableCreator : IJavaObject
	{
		Java.Lang.Object CreateFromParcel(Parcel source);
		Java.Lang.Object[] NewArray(int size);
	}
	[Flags]
	public enum ParcelableWriteFlags { None = 0 }

	public sealed class Parcel : Java.Lang.Object
	{
		readonly List<object> values = new List<object>();
		int position;
		public void WriteString(string val) => values.Add(val);
		public void WriteInt(int val) => values.Add(val);
		public string ReadString() => (string)values[position++];
		public int ReadInt() => (int)values[position++];
	}

	public interface IBinder : IJavaObject { }

	public sealed class Looper : Java.Lang.Object
	{
		public static Looper MainLooper { get; } = new Looper();
		// The UI thread has the main looper; other threads have none.
		public static Looper MyLooper() => Device.IsUiThread ? MainLooper : null;
	}

	public class Handler : Java.Lang.Object
	{
		public Handler() { }
		public Handler(Looper looper) { }
		/// <summary>
		/// The runnable always goes to the device's UI queue in this stub, whatever looper the
		/// handler was built with.
		/// </summary>
		public bool Post(IRunnable r) { Device.Post(r.Run); return true; }
	}

	public class Build : Java.Lang.Object
	{
		public static string Model { get; } = "Torrolix Device";
		public class VERSION : Java.Lang.Object
		{
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.SdkInt;
			/// <summary>
			/// The release is fixed at "9" here, even if the SDK level is changed.
			/// </summary>
			public static string Release => "9";
		}
	}

	public enum BuildVersionCodes { Lollipop = 21, P = 28 }

	public class Environment : Java.Lang.Object
	{
		public static string DirectoryDownloads { get; } = "Download";
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Device.Dir(Path.Combine("sdcard", type)));
	}

	public class LocaleList : Java.Lang.Object
	{
		readonly Java.Util.Locale[] locales;
		internal LocaleList(params Java.Util.Locale[] locales) { this.locales = locales; }
		public Java.Util.Locale Get(int index) => locales[index];
	}

	public class OperationCanceledException : Util.AndroidRuntimeException
	{
		public OperationCanceledException() { }
	}

	public sealed class StrictMode : Java.Lang.Object
	{
		/// <summary>
		/// The policy is ignored in this stub, so nothing StrictMode would detect is ever reported.
		/// </summary>
		public static void SetVmPolicy(VmPolicy policy) { }
		public sealed class VmPolicy : Java.Lang.Object
		{
			public sealed class Builder : Java.Lang.Object
			{
				public VmPolicy Build() => new VmPolicy();
			}
		}
	}
}

// Stand-in for Android.Preferences (preference fragments and their preferences over the default shared preferences).
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Preferences
{
	public class Preference : Java.Lang.Object
	{
		internal Preference(Context context) { Context = context; }
		internal Context Context { get; }
		internal string Key { get; set; }
		public string Summary { get; set; }
		public ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(Context);
	}
	public class EditTextPreference : Preference { internal EditTextPreference(Context context) : base(context) { } }

	public class PreferenceManager : Java.Lang.Object
	{
		readonly Context context;
		// The preferences of the screen, by key (a screen gets them from its preferences XML).
		internal readonly Dictionary<string, Preference> Preferences = new Dictionary<string, Preference>();
		internal PreferenceManager(Context context) { this.context = context; }
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(Host.Device.PackageName + "_preferences");
		public ISharedPreferences SharedPreferences => GetDefaultSharedPreferences(context);
		public Preference FindPreference(string key) => key != null && Preferences.TryGetValue(key, out var p) ? p : null;
	}

	public abstract class PreferenceFragment : Fragment
	{
		PreferenceManager manager;
		public PreferenceManager PreferenceManager => manager ??= new PreferenceManager(Activity);
		internal override View CreateView(LayoutInflater inflater, ViewGroup container) => new ListView(Activity) { Id = Android.Resource.Id.List };
	}
}

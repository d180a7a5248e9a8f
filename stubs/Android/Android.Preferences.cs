// Stand-in for Android.Preferences (preference fragments showing the preferences of their XML over the default shared preferences).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Host;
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
		internal string Title { get; set; }
		public string Summary { get; set; }
		public ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(Context);
		public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
		// A touch: the click listener first; unless it handled the touch, what the kind of preference does (an edit dialog, a toggle).
		internal void PerformClick()
		{
			var e = new PreferenceClickEventArgs(PreferenceClick != null, this);
			PreferenceClick?.Invoke(this, e);
			if (!e.Handled) OnClick();
		}
		internal virtual void OnClick() { }
		internal virtual string ShownSummary => Summary;
		public class PreferenceClickEventArgs : EventArgs
		{
			internal PreferenceClickEventArgs(bool handled, Preference preference) { Handled = handled; Preference = preference; }
			public bool Handled { get; set; }
			public Preference Preference { get; }
		}
	}

	public class EditTextPreference : Preference
	{
		internal EditTextPreference(Context context) : base(context) { }
		// A dialog with the stored text; OK stores the new text.
		internal override void OnClick()
		{
			var field = new EditText(Context) { Text = SharedPreferences.GetString(Key, "") };
			// The negative button text is fixed English here; Android uses the framework's
			// localized cancel string.
			new AlertDialog.Builder(Context).SetTitle(Title).SetView(field)
				.SetPositiveButton(Context.GetString(Android.Resource.String.Ok), (s, e) => SharedPreferences.Edit().PutString(Key, field.Text).Commit())
				.SetNegativeButton("Cancel", (s, e) => { }).Show();
		}
	}

	public class CheckBoxPreference : Preference
	{
		internal CheckBoxPreference(Context context) : base(context) { }
		internal string SummaryOn, SummaryOff;
		internal bool Checked => SharedPreferences.GetBoolean(Key, false);
		internal override void OnClick() => SharedPreferences.Edit().PutBoolean(Key, !Checked).Commit();
		internal override string ShownSummary => (Checked ? SummaryOn : SummaryOff) ?? Summary;
	}

	public class PreferenceManager : Java.Lang.Object
	{
		readonly Context context;
		// The preferences of the screen in order (a screen gets them from its preferences XML).
		internal readonly List<Preference> Preferences = new List<Preference>();
		internal PreferenceManager(Context context) { this.context = context; }
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(Host.Device.PackageName + "_preferences");
		public ISharedPreferences SharedPreferences => GetDefaultSharedPreferences(context);
		public Preference FindPreference(string key) => key == null ? null : Preferences.FirstOrDefault(p => p.Key == key);

		internal void Inflate(XElement screen)
		{
			XNamespace android = "http://schemas.android.com/apk/res/android";
			string Attr(XElement e, string name) => e.Attribute(android + name)?.Value;
			foreach (var e in screen.Descendants().Where(e => e.Name.LocalName != "PreferenceCategory"))
			{
				// Every other element, including ListPreference and a nested PreferenceScreen,
				// becomes a plain preference that does nothing on a touch in this stub. On Android
				// these open a list dialog or a sub-screen, and the children of a nested screen
				// stay there instead of joining this list.
				Preference p = e.Name.LocalName switch
				{
					"EditTextPreference" => new EditTextPreference(context),
					"CheckBoxPreference" or "SwitchPreference" => new CheckBoxPreference(context) { SummaryOn = Attr(e, "summaryOn"), SummaryOff = Attr(e, "summaryOff") },
					_ => new Preference(context)
				};
				p.Key = Attr(e, "key");
				p.Title = Attr(e, "title");
				// The android:defaultValue attribute is not read here, so a preference shows an
				// empty or false value until it is stored. Android persists the default when the
				// preference is added to its screen.
				p.Summary = Attr(e, "summary");
				Preferences.Add(p);
			}
		}
	}

	public abstract class PreferenceFragment : Fragment
	{
		PreferenceManager manager;
		public PreferenceManager PreferenceManager => manager ??= new PreferenceManager(Activity);
		public void AddPreferencesFromResource(int preferencesResId) => PreferenceManager.Inflate(AppResources.Xml("xml", preferencesResId));
		public Preference FindPreference(string key) => PreferenceManager.FindPreference(key);
		// The preferences as a list, a row each: title, summary; a touch on a row is a touch on its preference.
		internal override View CreateView(LayoutInflater inflater, ViewGroup container) =>
			new ListView(Activity) { Id = Android.Resource.Id.List, Adapter = new Rows(PreferenceManager), OnItemClickListener = new Touch(PreferenceManager) };

		sealed class Rows : BaseAdapter
		{
			readonly PreferenceManager manager;
			public Rows(PreferenceManager manager) { this.manager = manager; }
			public override int Count => manager.Preferences.Count;
			public override Java.Lang.Object GetItem(int position) => manager.Preferences[position];
			public override long GetItemId(int position) => position;
			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				var p = manager.Preferences[position];
				var row = new LinearLayout(parent.Context);
				// A row holds only the title and the summary in this stub, without the check box
				// or switch widget Android shows for those preferences.
				row.AddView(new TextView(parent.Context) { Text = p.Title ?? "" });
				row.AddView(new TextView(parent.Context) { Text = p.ShownSummary ?? "" });
				return row;
			}
		}
		sealed class Touch : Java.Lang.Object, AdapterView.IOnItemClickListener
		{
			readonly PreferenceManager manager;
			public Touch(PreferenceManager manager) { this.manager = manager; }
			public void OnItemClick(AdapterView parent, View view, int position, long id) => manager.Preferences[position].PerformClick();
		}
	}
}

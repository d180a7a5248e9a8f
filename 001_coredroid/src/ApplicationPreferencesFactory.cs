/*
 * Wraps the context's default SharedPreferences behind IApplicationPreferences. Reads go straight
 * to the stored values. Writes collect in one editor that is created on the first Put or Clear and
 * then kept, so chained Puts reach storage only when Apply is called; Clear applies at once.
 */
using Android.Content;
using Android.Preferences;

namespace com.torrolix.mobile.core
{
	/// <summary>
	/// The app's preferences, kept in the platform's default SharedPreferences.
	/// </summary>
	public static class ApplicationPreferencesFactory
	{
		public static IApplicationPreferences Preferences(Context context)
		{
			return new ApplicationPreferences(PreferenceManager.GetDefaultSharedPreferences(context));
		}

		class ApplicationPreferences : IApplicationPreferences
		{
			readonly ISharedPreferences _preferences;
			ISharedPreferencesEditor _editor;

			public ApplicationPreferences(ISharedPreferences preferences)
			{
				_preferences = preferences;
			}

			/// <summary>
			/// Created lazily and reused, so every Put made before Apply lands in the same batch.
			/// </summary>
			ISharedPreferencesEditor Editor => _editor ?? (_editor = _preferences.Edit());

			public bool Contains(string key) => _preferences.Contains(key);
			/// <summary>
			/// A missing key reads as false, an empty string or zero, the same as a stored default;
			/// Contains tells the two apart.
			/// </summary>
			public bool GetBoolean(string key) => _preferences.GetBoolean(key, false);
			public string GetString(string key) => _preferences.GetString(key, "");
			public int GetInt(string key) => _preferences.GetInt(key, 0);
			public float GetFloat(string key) => _preferences.GetFloat(key, 0);

			public IApplicationPreferences PutBoolean(string key, bool value) { Editor.PutBoolean(key, value); return this; }
			public IApplicationPreferences PutString(string key, string value) { Editor.PutString(key, value); return this; }
			public IApplicationPreferences PutInt(string key, int value) { Editor.PutInt(key, value); return this; }
			public IApplicationPreferences PutFloat(string key, float value) { Editor.PutFloat(key, value); return this; }

			public void Clear() => Editor.Clear().Apply();
			/// <summary>
			/// With no earlier Put or Clear there is no editor, and Apply does nothing.
			/// </summary>
			public void Apply() => _editor?.Apply();
		}
	}
}

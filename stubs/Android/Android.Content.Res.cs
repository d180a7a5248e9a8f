// Stand-in for Android.Content.Res (resources looked up by id from the app's values, configuration, colour state lists, assets).
using System;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;

namespace Android.Content.Res
{
	public class Resources : Java.Lang.Object
	{
		public static Resources System { get; } = new Resources();
		public Configuration Configuration { get; } = new Configuration();
		public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();
		static string Value(int id) { AppResources.LoadValues(); lock (Device.ResourceValues) return Device.ResourceValues.TryGetValue(id, out var v) ? v : null; }
		/// <summary>
		/// An unknown id gives an empty string in this stub; Android throws
		/// Resources.NotFoundException.
		/// </summary>
		public string GetString(int id) => Value(id) ?? "";
		// Unknown ids give gray, as colour resources without a value.
		public Color GetColor(int id) => Value(id) is string v && v.StartsWith("#") ? Color.ParseColor(v) : Color.Gray;
		/// <summary>
		/// An unknown id or a value that is not an integer gives 0 here; Android throws for an
		/// unknown id.
		/// </summary>
		public int GetInteger(int id) => int.TryParse(Value(id), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
		/// <summary>
		/// An id without a colour value gives a ResourceDrawable here, even an id Android would
		/// throw for.
		/// </summary>
		public Drawable GetDrawable(int id) => Value(id) is string v && v.StartsWith("#") ? new ColorDrawable(Color.ParseColor(v)) : new ResourceDrawable(id);
		public ColorStateList GetColorStateList(int id) => new ColorStateList(new[] { new int[0] }, new int[] { GetColor(id) });
		// name is "[package:]type/name"; looked up in the loaded Resource classes.
		public int GetIdentifier(string name, string defType, string defPackage)
		{
			var i = name.IndexOf(':');
			var pkg = i >= 0 ? name.Substring(0, i) : defPackage;
			var rest = i >= 0 ? name.Substring(i + 1) : name;
			var j = rest.IndexOf('/');
			var type = j >= 0 ? rest.Substring(0, j) : defType;
			var n = j >= 0 ? rest.Substring(j + 1) : rest;
			var resource = pkg == "android" ? typeof(Android.Resource) : AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
				.FirstOrDefault(t => t.Name == "Resource" && t.Namespace == (pkg ?? Device.PackageName));
			var f = resource?.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, type, StringComparison.OrdinalIgnoreCase))
				?.GetFields(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Static).FirstOrDefault(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Name, n.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
			return f == null ? 0 : Convert.ToInt32(f.GetValue(null));
		}
	}

	sealed class ResourceDrawable : Drawable
	{
		public readonly int Id;
		public ResourceDrawable(int id) { Id = id; }
	}

	public sealed class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager();
	}

	public class ColorStateList : Java.Lang.Object
	{
		readonly int[][] states;
		readonly int[] colors;
		public ColorStateList(int[][] states, int[] colors) { this.states = states; this.colors = colors; }
		public int DefaultColor => colors.Length > 0 ? colors[0] : 0;
	}

	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation { get; set; } = Orientation.Portrait;
		public UiMode UiMode { get; set; }
		public Java.Util.Locale Locale => Java.Util.Locale.Default;
		public OS.LocaleList Locales => new OS.LocaleList(Java.Util.Locale.Default);
	}

	public enum Orientation { Portrait = 1, Landscape = 2 }
	[Flags]
	public enum UiMode { NightYes = 0x20 }
}

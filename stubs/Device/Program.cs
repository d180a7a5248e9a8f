// Stands in for the phone's launcher and screen: starts the Torrolix app on the Android stand-in, reads one command per line
// (standard input or a script file) and after each one prints the screen as text.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Torrolix.Device
{
	using Device = Android.Host.Device;

	static class Program
	{
		static Assembly app;
		static int toastsSeen, errorsSeen, outsideSeen;
		static bool showMenu;
		static readonly TimeSpan settleTimeout = TimeSpan.FromSeconds(int.TryParse(Environment.GetEnvironmentVariable("TORROLIX_SETTLE_SECONDS"), out var s) ? s : 20);
		// The screen; what the app writes to the console goes to the device's logcat.txt.
		static TextWriter Out;

		static int Main(string[] args)
		{
			string folder = Environment.GetEnvironmentVariable("TORROLIX_DEVICE"), script = null;
			for (int i = 0; i < args.Length; i++)
				if (args[i] == "--device" && i + 1 < args.Length) folder = args[++i]; else script = args[i];
			// The device folder is the app's home (the core keeps its database in $HOME/Documents): set before the app is touched.
			folder = Path.GetFullPath(folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torrolix-device"));
			Directory.CreateDirectory(Path.Combine(folder, "Documents"));
			Environment.SetEnvironmentVariable("HOME", folder);
			Device.Folder = folder;
			Out = Console.Out;
			var logcat = TextWriter.Synchronized(new StreamWriter(Path.Combine(folder, "logcat.txt"), true) { AutoFlush = true });
			Console.SetOut(logcat);
			Console.SetError(logcat);
			Device.BecomeUiThread();
			// The phone's language: Android gives the app's process both cultures from it at start.
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture =
				System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("en-GB");
			AppDomain.CurrentDomain.UnhandledException += (s, e) => { Out.WriteLine("the app crashed: " + Describe(e.ExceptionObject as Exception)); Out.Flush(); };
			// Where the device is: TORROLIX_LOCATION="latitude,longitude" (none by default).
			var at = (Environment.GetEnvironmentVariable("TORROLIX_LOCATION") ?? "").Split(',');
			if (at.Length == 2 && double.TryParse(at[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat)
				&& double.TryParse(at[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon))
				Device.Location = new Android.Locations.Location { Latitude = lat, Longitude = lon };
			Out.WriteLine("Torrolix device in " + folder + " (app log: logcat.txt), server " + (Environment.GetEnvironmentVariable("TORROLIX_BASE_URL") ?? "http://127.0.0.1:5080"));

			app = Assembly.Load("Torrolix.Droid");
			var appClass = app.GetTypes().FirstOrDefault(t => t.IsDefined(typeof(ApplicationAttribute)) && typeof(Application).IsAssignableFrom(t));
			Guard(() => ((Application)Activator.CreateInstance(appClass, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate());
			var launcher = Activities().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
			if (launcher == null) Out.WriteLine("No activity is marked MainLauncher = true: start one with `start <Activity>`.");
			else Start(launcher, new string[0]);
			Settle();
			Print();

			var input = script != null ? new StreamReader(script) : Console.In;
			bool echo = script != null || Console.IsInputRedirected;
			for (string line; (echo || Prompt()) && (line = input.ReadLine()) != null;)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				if (echo) Out.WriteLine("> " + line);
				if (line == "quit") break;
				Guard(() => Run(line));
				Settle();
				Print();
			}
			Out.Flush();
			Environment.Exit(0);
			return 0;
		}

		static bool Prompt() { Out.Write("> "); Out.Flush(); return true; }

		static void Guard(Action action)
		{
			try { action(); }
			catch (Exception e) { Out.WriteLine("error: " + Describe(e is TargetInvocationException t ? t.InnerException : e)); }
		}
		static string Describe(Exception e) =>
			e.GetType().Name + ": " + e.Message + string.Concat((e.StackTrace ?? "").Split('\n').Where(l => l.Contains(" com.torrolix.") || l.Contains(" Android.")).Take(3).Select(l => "\n    " + l.Trim()));

		static IEnumerable<Type> Activities() => app.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t) && t.IsDefined(typeof(ActivityAttribute)));

		// Runs the UI queue (and the activity changes it brings) until it is idle and background work has settled, or the timeout.
		static void Settle()
		{
			var clock = Stopwatch.StartNew();
			long quietSince = 0, horizon = Device.Clock + 60000;
			while (true)
			{
				bool busy = Device.RunPending(Math.Max(0, horizon - Device.Clock)) > 0 || Busy();
				if (busy) quietSince = clock.ElapsedMilliseconds;
				else if (clock.ElapsedMilliseconds - quietSince >= 250) return;
				if (clock.Elapsed > settleTimeout) { Out.WriteLine("(still busy after " + settleTimeout.TotalSeconds + "s)"); return; }
				Thread.Sleep(10);
			}
		}
		static bool Busy()
		{
			ThreadPool.GetAvailableThreads(out var free, out _);
			ThreadPool.GetMaxThreads(out var max, out _);
			if (ThreadPool.PendingWorkItemCount > 0 || free < max) return true;
			try { return com.torrolix.mobile.core.CoreFacade.Instance.IsSynchronizing(); } catch { return false; }
		}

		static void Run(string line)
		{
			var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string Rest(int from) => string.Join(" ", words.Skip(from));
			void Need(int n) { if (words.Length < n) throw new ArgumentException("usage: see README (" + words[0] + ")"); }
			showMenu = false;
			switch (words[0])
			{
				case "screen": break;
				case "tap":
					Need(2);
					if (words[1] == "notification" && words.Length == 3) { TapNotification(int.Parse(words[2])); break; }
					var view = Field(Find(words[1]));
					if (view is WebView web && words.Length > 2) { Link(web, Rest(2)); break; }
					if (words.Length > 2) view = Find(words[1], Rest(2));
					if (!view.Enabled) throw new InvalidOperationException(words[1] + " is disabled");
					// A touch the view does not take goes on to the views it lies in, as Android dispatches it.
					for (var v = view; v != null; v = v.Parent as View)
					{
						// Each view up the chain gets its own Down and Up at 0,0, and the walk
						// stops at the first view whose Up dispatch returns true. On Android one
						// gesture at the touch point goes to the deepest view and moves up only
						// while its Down is not consumed.
						v.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, 0, 0));
						if (v.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, 0, 0))) break;
					}
					break;
				case "type":
					Need(2);
					if (words[1] == "scanner")
					{
						var scanner = Device.PendingScan ?? throw new InvalidOperationException("no scanner is waiting for a code");
						Device.PendingScan = null;
						scanner(Rest(2));
					}
					else if (words[1] == "picker") Pick(Rest(2));
					else Type(Field(Find(words[1])), Rest(2));
					break;
				case "check":
					Need(2);
					if (words.Length > 2 && Find(words[1]) is AbsListView choices && choices.ChoiceMode == ChoiceMode.MultipleModal) choices.ToggleItemChecked(int.Parse(words[2]));
					else if (Find(words[1]) is CompoundButton box) box.PerformClick(); else throw new InvalidOperationException(words[1] + " is not a check box or switch");
					break;
				case "item":
					Need(3);
					var items = Find(words[1]);
					if (words.Length == 4 && int.TryParse(words[2], out var row) && AppResources.Id("Id", words[3]) != 0) Touch(Row(items, row).Traverse().FirstOrDefault(v => v.Id == AppResources.Id("Id", words[3])) ?? throw new InvalidOperationException("no " + words[3] + " in item " + words[2]));
					else Item(items, int.TryParse(words[2], out var n) ? n : ItemIndex(items, Rest(2)));
					break;
				case "menu": Menu(words.Length > 1 ? words[1] : null); break;
				case "dialog":
					Need(2);
					Dialog(words[1]);
					break;
				case "back": Device.Back(); break;
				case "wait":
					// Time passes as for a user who waits (timers of the app run out); the screen settles after.
					Need(2);
					for (var until = DateTime.UtcNow.AddSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); DateTime.UtcNow < until; Thread.Sleep(10)) Device.RunPending(0);
					break;
				case "photo":
					Need(2);
					var camera = Device.PendingPhoto ?? throw new InvalidOperationException("no camera is waiting for a picture");
					Device.PendingPhoto = null;
					camera(File.ReadAllBytes(Rest(1)));
					break;
				case "start":
					Need(2);
					var fragment = app.GetTypes().FirstOrDefault(t => typeof(Android.Support.V4.App.Fragment).IsAssignableFrom(t) && (t.Name == words[1] || t.FullName == words[1]));
					if (fragment != null) { Start(typeof(FragmentHost), words.Skip(2).Append("fragment=" + fragment.FullName)); break; }
					Start(Activities().FirstOrDefault(t => t.Name == words[1] || t.FullName == words[1]) ?? throw new ArgumentException("no activity " + words[1]), words.Skip(2));
					break;
				case "network":
					Need(2);
					if (words[1] != "on" && words[1] != "off") throw new ArgumentException("network on|off");
					var connectivity = (Android.Net.ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
					// The system tells the app's network callbacks on a thread of its own.
					Task.Run(() => connectivity.SetConnected(words[1] == "on")).Wait();
					break;
				case "push":
					Need(2);
					var data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Rest(1)).ToDictionary(kv => kv.Key, kv => kv.Value.ValueKind == JsonValueKind.String ? kv.Value.GetString() : kv.Value.GetRawText());
					// Each push makes a new service object by its constructor, calls only
					// OnMessageReceived and waits for it to return. Android creates a service
					// through its lifecycle, calling OnCreate first.
					var service = app.GetTypes().First(t => typeof(Firebase.Messaging.FirebaseMessagingService).IsAssignableFrom(t));
					// Push messages arrive on a worker thread, as from Firebase.
					Task.Run(() => ((Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(service)).OnMessageReceived(new Firebase.Messaging.RemoteMessage(data))).Wait();
					break;
				default: throw new ArgumentException("unknown command " + words[0]);
			}
		}

		static NotificationManager Notifications => (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);

		// Touching a posted notification sends its intent (from outside the app, as the system does); an auto-cancel one goes away.
		static void TapNotification(int n)
		{
			KeyValuePair<int, Notification> posted;
			lock (Notifications.Posted)
			{
				if (n < 0 || n >= Notifications.Posted.Count) throw new ArgumentOutOfRangeException("notification", Notifications.Posted.Count + " notifications");
				posted = Notifications.Posted.ElementAt(n);
				if ((posted.Value.Flags & NotificationFlags.AutoCancel) != 0) Notifications.Posted.Remove(posted.Key);
			}
			var intent = posted.Value.ContentIntent?.Intent;
			// The content intent's Intent is started directly as an activity, while Android sends
			// the PendingIntent, which can also start a service or a broadcast.
			if (intent != null) lock (Device.Started) Device.Started.Add(new ActivityStart(null, intent, -1));
		}

		// An intent from outside the app (the launcher, or another app sharing something): action=, type=, data=, stream=<file>, other keys are extras.
		static void Start(Type activity, IEnumerable<string> pairs)
		{
			// Every intent made here carries the launcher category, even when action= replaces
			// MAIN, unlike a share sent by another app on Android.
			var intent = new Intent(Application.Context, activity) { Action = "android.intent.action.MAIN" };
			intent.AddCategory("android.intent.category.LAUNCHER");
			foreach (var p in pairs)
			{
				var i = p.IndexOf('=');
				if (i <= 0) throw new ArgumentException("expected key=value: " + p);
				string key = p.Substring(0, i), value = p.Substring(i + 1);
				switch (key)
				{
					case "action": intent.Action = value; break;
					case "type": intent.Type = value; break;
					case "data": intent.Data = Android.Net.Uri.Parse(value); break;
					case "stream": intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(Path.GetFullPath(value)))); break;
					default:
						// On Android the sender sets each extra's type; here it is guessed from
						// the text. For example, count=3 gives the int 3, count="3" the string 3,
						// flag=true the bool true, and any other value a string.
						if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"")) intent.PutExtra(key, value.Substring(1, value.Length - 2));
						else if (bool.TryParse(value, out var b)) intent.PutExtra(key, b);
						else if (int.TryParse(value, out var n)) intent.PutExtra(key, n);
						else intent.PutExtra(key, value);
						break;
				}
			}
			var start = new ActivityStart(null, intent, -1);
			ownStarts.Add(start);
			lock (Device.Started) Device.Started.Add(start);
		}
		static readonly List<ActivityStart> ownStarts = new List<ActivityStart>();
		static readonly List<Activity> ownActivities = new List<Activity>();

		// An activity started from outside that finishes with a result: the result shows, as a caller would get it.
		static void Results()
		{
			ownActivities.AddRange(Device.Activities.Where(a => ownStarts.Contains(a.StartedBy) && !ownActivities.Contains(a)));
			foreach (var a in ownActivities.Where(a => a.IsFinishing || !Device.Activities.Contains(a)).ToList())
			{
				ownActivities.Remove(a);
				// Android gives a result only to a caller that started the activity for one. Here
				// every activity started from outside shows its result, unless the result is
				// Canceled with no data.
				if (a.ResultCode != Result.Canceled || a.ResultData != null)
					Out.WriteLine("result of " + a.GetType().Name + ": " + a.ResultCode + string.Concat((a.ResultData?.Extras?.Items ?? new KeyValuePair<string, object>[0]).Select(kv => " " + kv.Key + "=" + kv.Value)));
			}
		}

		static Dialog TopDialog() { lock (Device.Windows) return Device.Windows.OfType<Dialog>().LastOrDefault(); }

		// A view on screen by its id name (a view without id by its type name): in the open dialog if there is one, else in the activity.
		// With "@label" (id@label), the one of the views with that id whose label, hint or text (its own or its children's) holds the label;
		// with "#n" at the end, the n-th (from 1) of the shown ones (views made from one layout share an id); with a text, the one showing that text.
		static View Find(string name, string text = null)
		{
			int hash = name.LastIndexOf('#'), nth = 1;
			if (hash > 0 && int.TryParse(name.Substring(hash + 1), out nth)) name = name.Substring(0, hash); else nth = 1;
			var at = name.IndexOf('@');
			string label = at > 0 ? name.Substring(at + 1) : null;
			if (label != null) name = name.Substring(0, at);
			int id = AppResources.Id("Id", name);
			var dialog = TopDialog();
			var root = dialog?.Window.DecorView ?? Device.Top?.Window.DecorView ?? throw new InvalidOperationException("no activity on screen");
			var views = root.Traverse().Where(v => (id != 0 ? v.Id == id : v.Id == -1 && v.GetType().Name == name) && (text == null || (v as TextView)?.Text == text))
				.Where(v => label == null || v.Traverse().Any(x => (x as TextInputLayout)?.Hint?.Contains(label, StringComparison.OrdinalIgnoreCase) == true
					|| x is TextView t && (t.Text.Contains(label, StringComparison.OrdinalIgnoreCase) || t.Hint?.Contains(label, StringComparison.OrdinalIgnoreCase) == true))).ToList();
			return views.Where(Shown).Skip(nth - 1).FirstOrDefault() ?? throw new InvalidOperationException(name + (views.Count > 0 ? " is not shown" : " is not on the screen") + (dialog != null ? " (a dialog is open)" : ""));
		}
		// A touch or typing on a text input layout reaches its text field.
		static View Field(View v) => v is TextInputLayout layout && layout.EditText != null ? layout.EditText : v;
		static bool Shown(View v)
		{
			for (; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false;
			return true;
		}

		static void Link(WebView web, string text)
		{
			var links = web.Page?.Links ?? new List<(string Text, string Href)>();
			var link = links.FirstOrDefault(l => string.Equals(l.Text, text, StringComparison.OrdinalIgnoreCase));
			if (link.Href == null) link = links.FirstOrDefault(l => l.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
			web.Follow(link.Href ?? throw new InvalidOperationException("no link \"" + text + "\" on the page"));
		}

		static void Type(View view, string text)
		{
			switch (view)
			{
				case WebView web: web.SubmitForm(text); break;
				case Android.Widget.SearchView search: search.SetQuery(text, true); break;
				case TextView field:
					field.RequestFocus();
					field.Text = text;
					if (field is AutoCompleteTextView auto && auto.Adapter is IFilterable f && text.Length >= auto.Threshold) { f.Filter.InvokeFilter(text); auto.ShowDropDown(); }
					break;
				default: throw new InvalidOperationException("cannot type into a " + view.GetType().Name);
			}
		}

		// The open date picker takes yyyy-mm-dd, the time picker hh:mm.
		static void Pick(string text)
		{
			switch (TopDialog())
			{
				case DatePickerDialog d: var date = DateTime.ParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); d.UpdateDate(date.Year, date.Month - 1, date.Day); break;
				case TimePickerDialog t: var time = TimeSpan.ParseExact(text, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture); t.UpdateTime(time.Hours, time.Minutes); break;
				default: throw new InvalidOperationException("no date or time picker is open");
			}
		}

		static void Touch(View view)
		{
			if (!view.Enabled) throw new InvalidOperationException(AppResources.Name("Id", view.Id) + " is disabled");
			view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down, 0, 0));
			view.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up, 0, 0));
		}

		// Item n of a list as its adapter makes it on screen.
		static View Row(View view, int n)
		{
			var list = view as AdapterView ?? throw new InvalidOperationException(view.GetType().Name + " has no items");
			if (n < 0 || n >= list.Count) throw new ArgumentOutOfRangeException("item", list.Count + " items");
			// The adapter makes a fresh item view on each call, since no recycled view is passed.
			// A touch or click on the result therefore reaches that new view, not a row that a
			// list on Android would have laid out and shown.
			return list.RawAdapter.GetView(n, null, list);
		}

		// The item of a list or drop-down with a text that is the given text, else the first whose texts hold it.
		static int ItemIndex(View view, string text)
		{
			var adapter = view is AdapterView a ? a.RawAdapter : (view as AutoCompleteTextView)?.Adapter;
			var texts = Enumerable.Range(0, adapter?.Count ?? 0).Select(i => adapter.GetView(i, null, view as ViewGroup ?? view.Parent as ViewGroup).Traverse().OfType<TextView>().Select(t => t.Text).ToList()).ToList();
			int n = texts.FindIndex(l => l.Any(t => string.Equals(t.Trim(), text, StringComparison.OrdinalIgnoreCase)));
			if (n < 0) n = texts.FindIndex(l => l.Any(t => t.Contains(text, StringComparison.OrdinalIgnoreCase)));
			return n >= 0 ? n : throw new InvalidOperationException("no item \"" + text + "\" in " + view.GetType().Name);
		}

		static void Item(View view, int n)
		{
			switch (view)
			{
				case AbsListView list:
					if (n < 0 || n >= list.Count) throw new ArgumentOutOfRangeException("item", list.Count + " items");
					if (list.ChoiceMode == ChoiceMode.MultipleModal && ActionMode(Device.Top) != null) { list.ToggleItemChecked(n); break; }
					if (list.ChoiceMode == ChoiceMode.Single) list.SetItemChecked(n, true);
					list.PerformItemClick(list.RawAdapter.GetView(n, null, list), n, list.RawAdapter.GetItemId(n));
					break;
				case AutoCompleteTextView auto: auto.PerformCompletion(n); break;
				case ViewPager pager: pager.SetCurrentItem(n, true); break;
				case BottomNavigationView nav: nav.SelectedItemId = nav.Menu.GetItem(n).ItemId; break;
				default: throw new InvalidOperationException(view.GetType().Name + " has no items");
			}
		}

		// The popup menu's items if one is open, else the options menu's; with an id, that item is chosen ("home" is the up button).
		static void Menu(string name)
		{
			Android.Widget.PopupMenu popup;
			lock (Device.Windows) popup = Device.Windows.LastOrDefault() as Android.Widget.PopupMenu;
			var top = Device.Top ?? throw new InvalidOperationException("no activity on screen");
			var mode = ActionMode(top);
			var menu = popup?.Menu ?? mode?.Menu ?? top.OptionsMenu;
			if (name == null) { showMenu = true; return; }
			int id = AppResources.Id("Id", name);
			var item = menu?.FindItem(id) ?? (id == Android.Resource.Id.Home ? new MenuItem(id, "up") : throw new InvalidOperationException("no menu item " + name));
			if (!item.IsVisible || !item.IsEnabled) throw new InvalidOperationException(name + " is not shown");
			if (popup != null) popup.PerformItemClick(item); else if (mode != null) mode.Click(item); else top.SelectOptionsItem(item);
		}
		static DeviceActionMode ActionMode(Activity top) => top.CurrentActionMode is DeviceActionMode m && !m.Finished ? m : null;

		static void Dialog(string which)
		{
			var dialog = TopDialog() ?? throw new InvalidOperationException("no dialog is open");
			var alert = dialog as AlertDialog;
			if (int.TryParse(which, out var n))
			{
				if (alert?.Items == null || n < 0 || n >= alert.Items.Length) throw new InvalidOperationException("the dialog has no item " + n);
				alert.ChooseItem(n);
				return;
			}
			var type = which switch { "positive" => DialogButtonType.Positive, "negative" => DialogButtonType.Negative, "neutral" => DialogButtonType.Neutral, _ => throw new ArgumentException("dialog positive|negative|neutral|<n>") };
			var button = alert?.GetButton((int)type);
			if (button == null || button.Visibility != ViewStates.Visible) throw new InvalidOperationException("the dialog has no " + which + " button");
			if (!button.Enabled) throw new InvalidOperationException("the dialog's " + which + " button is disabled");
			button.PerformClick();
		}

		// The screen: activity and title, its views, open windows (dialogs, popups, snackbars), the menu when asked, and what is new in the logs.
		static void Print()
		{
			var top = Device.Top;
			if (top == null) Out.WriteLine("(no activity on screen)");
			else
			{
				var title = (top as Android.Support.V7.App.AppCompatActivity)?.SupportActionBar.Title ?? top.Title;
				Out.WriteLine("== " + top.GetType().Name + (string.IsNullOrEmpty(title) ? "" : " " + Q(title)));
				Tree(top.Window.DecorView, 0);
				var mode = ActionMode(top);
				if (mode != null) Out.WriteLine("action mode " + Q(mode.Title ?? ""));
				if (showMenu) MenuItems("menu:", mode?.Menu ?? top.OptionsMenu);
			}
			List<Java.Lang.Object> windows;
			lock (Device.Windows) windows = Device.Windows.ToList();
			foreach (var w in windows) Window(w);
			if (!Device.Connected) Out.WriteLine("(no network)");
			lock (Notifications.Posted)
				foreach (var (n, i) in Notifications.Posted.Values.Select((n, i) => (n, i))) Out.WriteLine("notification [" + i + "] " + Q(n.Title ?? "") + ": " + Q(n.Text ?? ""));
			Results();
			lock (Device.Toasts) for (; toastsSeen < Device.Toasts.Count; toastsSeen++) Out.WriteLine("toast: " + Device.Toasts[toastsSeen]);
			lock (Device.Outside) for (; outsideSeen < Device.Outside.Count; outsideSeen++) Out.WriteLine("to another app: " + Device.Outside[outsideSeen]);
			lock (Device.Errors) for (; errorsSeen < Device.Errors.Count; errorsSeen++) Out.WriteLine("error: " + Describe(Device.Errors[errorsSeen]));
			if (Device.PendingPhoto != null) Out.WriteLine("(the camera waits for a picture: photo <file>)");
			if (Device.PendingScan != null) Out.WriteLine("(the scanner waits for a code: type scanner <code>, or back)");
			Out.Flush();
		}

		static string Q(string s) => "\"" + s.Replace("\n", "\\n") + "\"";
		static string Pad(int depth) => new string(' ', 2 * depth);

		static void MenuItems(string header, IMenu menu)
		{
			Out.WriteLine(header);
			for (int i = 0; i < (menu?.Size() ?? 0); i++)
			{
				var item = menu.GetItem(i);
				if (item.IsVisible) Out.WriteLine("  " + (AppResources.Name("Id", item.ItemId) ?? item.ItemId.ToString()) + " " + Q(item.ToString()) + (item.IsEnabled ? "" : " (disabled)"));
			}
		}

		// A view's line: id name, type, text, state; views without id or text only show their children.
		static void Tree(View v, int depth)
		{
			var parts = new List<string>();
			var id = v.Id == -1 || v.Id == Android.Resource.Id.Content ? null : AppResources.Name("Id", v.Id) ?? v.Id.ToString();
			if (id != null) parts.Add(id);
			parts.Add(v.GetType().Name);
			if (v is TextView t && !(v is Android.Widget.SearchView))
			{
				if (t.Text.Length > 0) parts.Add(Q(t.Text));
				else if (!string.IsNullOrEmpty(t.Hint)) parts.Add("hint " + Q(t.Hint));
			}
			if (v is Android.Widget.SearchView s) parts.Add("query " + Q(s.Query));
			if (v is TextInputLayout layout && !string.IsNullOrEmpty(layout.Hint)) parts.Add("label " + Q(layout.Hint));
			if (v is CompoundButton c) parts.Add(c.Checked ? "[x]" : "[ ]");
			var bitmap = ((v as ImageView)?.Drawable as Android.Graphics.Drawables.BitmapDrawable)?.Bitmap;
			bool picture = bitmap?.IsPicture == true;
			if (picture) parts.Add("picture " + bitmap.Width + "x" + bitmap.Height);
			if (v is ViewPager p) parts.Add("page " + p.CurrentItem + " of " + (p.Adapter?.Count ?? 0));
			if (v.Visibility != ViewStates.Visible) parts.Add("(" + v.Visibility.ToString().ToLowerInvariant() + ")");
			if (!v.Enabled) parts.Add("(disabled)");
			bool named = id != null || (v is TextView tv && tv.Text.Length > 0) || v is EditText || v is AdapterView || v is WebView || picture;
			if (named) Out.WriteLine(Pad(depth++) + string.Join(" ", parts));
			if (v.Visibility != ViewStates.Visible) return;
			if (v is AdapterView list) Items(list.RawAdapter, list, depth);
			else if (v is AutoCompleteTextView auto && auto.IsPopupShowing) Items(auto.Adapter, auto.Parent as ViewGroup, depth);
			else if (v is WebView web) Page(web, depth);
			else if (v is ViewGroup g) for (int i = 0; i < g.ChildCount; i++) Tree(g.GetChildAt(i), depth);
		}

		// List (or drop-down) items as the adapter makes their views: the texts shown in each.
		static void Items(IAdapter adapter, ViewGroup list, int depth)
		{
			int count = adapter?.Count ?? 0;
			for (int i = 0; i < Math.Min(count, 50); i++)
			{
				string text;
				try { text = ItemText(adapter, list, i); }
				catch (Exception e) { text = "(error " + Describe(e) + ")"; }
				Out.WriteLine(Pad(depth) + "[" + i + "] " + text + (list is AbsListView a && a.IsItemChecked(i) ? " [x]" : ""));
			}
			if (count > 50) Out.WriteLine(Pad(depth) + "... " + (count - 50) + " more");
		}
		static string ItemText(IAdapter adapter, ViewGroup list, int i)
		{
			var item = adapter.GetView(i, null, list);
			var text = item == null ? "" : string.Join(" | ", item.Traverse().OfType<TextView>().Where(x => x.Text.Length > 0 && Visible(x, item)).Select(x => x.Text.Replace("\n", " ")));
			return text.Length == 0 ? adapter.GetItem(i)?.ToString() : text;
		}
		// The item of a list whose text is the given text, else the first that holds it.
		static bool Visible(View v, View root)
		{
			for (; v != null && v != root; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false;
			return root.Visibility == ViewStates.Visible;
		}

		static void Page(WebView web, int depth)
		{
			var page = web.Page;
			Out.WriteLine(Pad(depth) + "page " + (page?.Title != null ? Q(page.Title) + " " : "") + (web.Url ?? "(empty)"));
			if (page == null) return;
			foreach (var line in (page.Text ?? "").Split('\n').Take(40)) if (line.Length > 0) Out.WriteLine(Pad(depth) + "| " + line);
			foreach (var (text, href) in page.Links) Out.WriteLine(Pad(depth) + "link " + Q(text) + " -> " + href);
			foreach (var f in page.Forms) Out.WriteLine(Pad(depth) + "form " + f.Method.ToUpperInvariant() + " " + f.Action + ": " + string.Join(", ", f.Inputs.Select(i => i.Name + "=" + (i.Type == "checkbox" ? (i.Value != null ? "[x]" : "[ ]") : Q(i.Value)))));
		}

		static void Window(Java.Lang.Object w)
		{
			switch (w)
			{
				case Dialog d:
					var a = d as AlertDialog;
					var kind = d switch
					{
						ProgressDialog => "progress",
						DatePickerDialog dp => "date picker " + dp.Year + "-" + (dp.MonthOfYear + 1) + "-" + dp.DayOfMonth,
						TimePickerDialog tp => "time picker " + tp.HourOfDay + ":" + tp.Minute.ToString("00"),
						_ => "dialog"
					};
					Out.WriteLine(kind + (d.Title != null ? " " + Q(d.Title) : "") + (a?.Message != null ? ": " + Q(a.Message) : ""));
					for (int i = 0; i < (a?.Items?.Length ?? 0); i++) Out.WriteLine("  (" + i + ") " + a.Items[i] + (a.CheckedItem == i ? " [x]" : ""));
					Tree(d.Window.DecorView, 1);
					foreach (var (type, name) in new[] { (DialogButtonType.Positive, "positive"), (DialogButtonType.Negative, "negative"), (DialogButtonType.Neutral, "neutral") })
						if (a?.GetButton((int)type) is Button b && b.Visibility == ViewStates.Visible) Out.WriteLine("  [" + name + "] " + Q(b.Text) + (b.Enabled ? "" : " (disabled)"));
					break;
				case Android.Widget.PopupMenu popup: MenuItems("popup menu:", popup.Menu); break;
				case Snackbar bar: Out.WriteLine("snackbar: " + Q(bar.Text) + (bar.ActionText != null ? " [" + bar.ActionText + "]" : "")); break;
			}
		}
	}

	// A fragment no activity of the app hosts opens alone in an empty activity, as Android's fragment test harness (FragmentScenario)
	// does; it is added hidden and then shown, as the app's fragment-switching main screen (SKFragmentChangeActivity) shows its fragments.
	class FragmentHost : Android.Support.V7.App.AppCompatActivity
	{
		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			var fragment = (Android.Support.V4.App.Fragment)Activator.CreateInstance(Assembly.Load("Torrolix.Droid").GetType(Intent.GetStringExtra("fragment")));
			SupportFragmentManager.BeginTransaction().Add(Android.Resource.Id.Content, fragment, fragment.GetType().Name).Hide(fragment).Commit();
			SupportFragmentManager.BeginTransaction().Show(fragment).Commit();
		}
	}
}

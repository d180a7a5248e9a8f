// Stand-in for Android.App (Application, Activity, dialogs, the platform fragments, notifications, the manifest attributes).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1 }
	public enum Importance { Foreground = 100, Cached = 400 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
	}
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		internal string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataHost { get; set; }
		public string[] DataSchemes { get; set; }
		public string DataMimeType { get; set; }
		public bool AutoVerify { get; set; }
	}
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute { }
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
	public sealed class ApplicationAttribute : Attribute { public bool Debuggable { get; set; } }

	public class Application : ContextWrapper
	{
		static Application current;
		internal static readonly List<IActivityLifecycleCallbacks> LifecycleCallbacks = new List<IActivityLifecycleCallbacks>();
		public Application() { current = this; }
		public Application(IntPtr javaReference, JniHandleOwnership transfer) { current = this; }
		public static Context Context => current ??= new Application();
		public override Context ApplicationContext => this;
		public virtual void OnCreate() { }
		public virtual void OnTerminate() { }
		public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => LifecycleCallbacks.Add(callback);
		public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => LifecycleCallbacks.Remove(callback);
		public interface IActivityLifecycleCallbacks : IJavaObject
		{
			void OnActivityCreated(Activity activity, Bundle savedInstanceState);
			void OnActivityStarted(Activity activity);
			void OnActivityResumed(Activity activity);
			void OnActivityPaused(Activity activity);
			void OnActivityStopped(Activity activity);
			void OnActivitySaveInstanceState(Activity activity, Bundle outState);
			void OnActivityDestroyed(Activity activity);
		}
	}

	public class Activity : ContextWrapper
	{
		readonly FrameLayout decor;
		readonly Window window;
		FragmentManager fragmentManager;
		IMenu optionsMenu;
		public Activity()
		{
			decor = new FrameLayout(this) { Id = Android.Resource.Id.Content };
			window = new DeviceWindow(decor);
		}
		public Intent Intent { get; set; } = new Intent();
		public string Title { get; set; }
		public ScreenOrientation RequestedOrientation { get; set; }
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public virtual MenuInflater MenuInflater => new MenuInflater(this);
		public IWindowManager WindowManager => Views.WindowManager.Instance;
		public Window Window => window;
		public View CurrentFocus => decor.Traverse().FirstOrDefault(v => v.IsFocused);
		public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);
		public ActionBar ActionBar { get; } = new ActionBar();
		internal bool IsFinishing { get; private set; }
		internal bool IsDestroyed { get; set; }
		internal WindowFeatures Features;
		internal ActionMode CurrentActionMode;
		// What Finish hands back to the activity that started this one for a result.
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnPostCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public virtual void OnBackPressed() => Finish();
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e)
		{
			if (keyCode != Keycode.Back) return false;
			// This stub calls OnBackPressed as soon as Back goes down; Android, for current target
			// versions, only starts tracking the key on key down and calls onBackPressed when the
			// key comes up.
			OnBackPressed();
			return true;
		}
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		public virtual bool DispatchTouchEvent(MotionEvent ev) => decor.DispatchTouchEvent(ev);

		public virtual void SetContentView(View view)
		{
			decor.RemoveAllViews();
			decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}
		public virtual void SetContentView(int layoutResID)
		{
			decor.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, decor, true);
		}
		public View FindViewById(int id) => decor.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		/// <summary>
		/// Always returns true and accepts a feature at any time in this stub; Android throws once
		/// content has been added to the window.
		/// </summary>
		public bool RequestWindowFeature(WindowFeatures featureId) { Features |= featureId; return true; }

		public virtual void Finish() => IsFinishing = true;
		public void SetResult(Result resultCode) => SetResult(resultCode, null);
		// Android takes the result when the activity finishes: one set after Finish is not handed back.
		public void SetResult(Result resultCode, Intent data) { if (IsFinishing) return; ResultCode = resultCode; ResultData = data; }
		public override void StartActivity(Intent intent) => StartActivityForResult(intent, -1);
		public virtual void StartActivityForResult(Intent intent, int requestCode) { lock (Device.Started) Device.Started.Add(new ActivityStart(this, intent, requestCode)); }
		public void RunOnUiThread(Action action) { if (Device.IsUiThread) action(); else Device.Post(action); }

		// The options menu as the activity makes it; made again after InvalidateOptionsMenu.
		internal IMenu OptionsMenu
		{
			get
			{
				if (optionsMenu != null) return optionsMenu;
				var m = new Views.Menu();
				if (CreateOptionsMenu(m) && OnPrepareOptionsMenu(m)) optionsMenu = m;
				return optionsMenu;
			}
		}
		internal virtual bool CreateOptionsMenu(IMenu menu) => OnCreateOptionsMenu(menu);
		internal virtual bool SelectOptionsItem(IMenuItem item) => OnOptionsItemSelected(item);
		public void InvalidateOptionsMenu() => optionsMenu = null;

		/// <summary>
		/// Always false in this stub; Android returns true after the user has denied the permission
		/// without choosing not to be asked again.
		/// </summary>
		public bool ShouldShowRequestPermissionRationale(string permission) => false;
		// Every permission is granted; the answer comes through the UI queue, as from the system's dialog.
		public void RequestPermissions(string[] permissions, int requestCode) =>
			Device.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray()));
		public ActionMode StartActionMode(ActionMode.ICallback callback)
		{
			var mode = new DeviceActionMode(this, callback);
			if (!mode.Start()) return null;
			return CurrentActionMode = mode;
		}
		/// <summary>
		/// Only runs the query here; Android's managed cursor is also deactivated and requeried as
		/// the activity stops and restarts.
		/// </summary>
		public Database.ICursor ManagedQuery(Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
			ContentResolver.Query(uri, projection, selection, selectionArgs, sortOrder);

		// Lifecycle steps for the device, which calls them in Android's order.
		internal void PerformCreate(Bundle state) { OnCreate(state); Move(1); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityCreated(this, state); if (state != null) OnRestoreInstanceState(state); OnPostCreate(state); }
		internal void PerformStart() { OnStart(); Move(2); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityStarted(this); }
		internal void PerformRestart() => OnRestart();
		// Once on screen the action bar asks for the options menu.
		internal void PerformResume() { OnResume(); Move(3); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityResumed(this); Device.Post(() => { if (LifeState == 3) _ = OptionsMenu; }); }
		internal void PerformPause() { Move(2); OnPause(); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityPaused(this); }
		internal void PerformStop() { Move(1); OnStop(); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityStopped(this); }
		internal void PerformDestroy() { Move(0); foreach (var f in fragmentManager?.Fragments.ToList() ?? new List<Fragment>()) f.OnDestroy(); OnDestroy(); IsDestroyed = true; foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivityDestroyed(this); }
		internal void PerformSaveInstanceState(Bundle outState) { OnSaveInstanceState(outState); foreach (var c in Application.LifecycleCallbacks.ToList()) c.OnActivitySaveInstanceState(this, outState); }
		void Move(int state) { LifeState = state; StateChanged(state); }
		internal int LifeState;
		// The start request that made this activity (its caller and request code).
		internal ActivityStart StartedBy;
		// 0 none, 1 created, 2 started, 3 resumed: the state the activity's fragments follow.
		internal virtual void StateChanged(int state) { }
		// A finished activity's result goes to whoever started it for a result: this activity (which hands a support fragment's
		// on, see FragmentActivity) or a platform fragment.
		internal void DeliverResult(Java.Lang.Object source, int requestCode, Result resultCode, Intent data)
		{
			if (source is Fragment f) f.OnActivityResult(requestCode, resultCode, data);
			else OnActivityResult(requestCode, resultCode, data);
		}
	}

	public class ActionBar : Java.Lang.Object
	{
		internal Drawable Background { get; private set; }
		public void SetBackgroundDrawable(Drawable d) => Background = d;
	}

	public class ActivityManager : Java.Lang.Object
	{
		// In front while one of its activities is on screen; after the last one has gone the process stays, in the background.
		public static void GetMyMemoryState(RunningAppProcessInfo outState) => outState.Importance = Device.Top?.LifeState == 3 ? Importance.Foreground : Importance.Cached;
		public class RunningAppProcessInfo : Java.Lang.Object { public Importance Importance { get; set; } }
	}

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		readonly FrameLayout content;
		IDialogInterfaceOnShowListener showListener;
		IDialogInterfaceOnDismissListener dismissListener;
		IDialogInterfaceOnCancelListener cancelListener;
		internal Dialog(Context context)
		{
			Context = context;
			content = new FrameLayout(context) { Id = Android.Resource.Id.Content };
			Window = new DeviceWindow(content);
		}
		internal Context Context { get; }
		internal Window Window { get; }
		public bool IsShowing { get; private set; }
		internal bool Cancelable { get; private set; } = true;
		internal string Title { get; private set; }
		internal void SetTitle(string title) => Title = title;
		public void SetCancelable(bool flag) => Cancelable = flag;
		internal void SetContentView(View view) { content.RemoveAllViews(); content.AddView(view); }
		public void SetOnShowListener(IDialogInterfaceOnShowListener listener) => showListener = listener;
		public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => dismissListener = listener;
		public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => cancelListener = listener;
		// The listeners hear of show, cancel and dismiss through the UI queue, as on Android.
		public virtual void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			lock (Device.Windows) Device.Windows.Add(this);
			if (showListener != null) Device.Post(() => showListener.OnShow(this));
		}
		public virtual void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			lock (Device.Windows) Device.Windows.Remove(this);
			if (dismissListener != null) Device.Post(() => dismissListener.OnDismiss(this));
		}
		internal void Cancel()
		{
			if (cancelListener != null) Device.Post(() => cancelListener.OnCancel(this));
			Dismiss();
		}
		// The back key on a dialog cancels it when it is cancelable.
		internal void PressBack() { if (Cancelable) Cancel(); }
	}

	public class AlertDialog : Dialog
	{
		readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
		internal AlertDialog(Context context) : base(context)
		{
			foreach (DialogButtonType t in new[] { DialogButtonType.Positive, DialogButtonType.Negative, DialogButtonType.Neutral })
				buttons[(int)t] = new Button(context) { Visibility = ViewStates.Gone };
		}
		internal string Message { get; private set; }
		internal View View { get; private set; }
		internal string[] Items { get; private set; }
		internal int CheckedItem { get; private set; } = -1;
		EventHandler<DialogClickEventArgs> itemHandler;
		public ListView ListView { get; private set; }
		public void SetMessage(string message) => Message = message;
		internal void SetView(View view) { View = view; SetContentView(view); }
		public Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out var b) ? b : null;
		// A button clicked calls its handler, then closes the dialog.
		internal void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
		{
			var b = buttons[whichButton];
			b.Text = text;
			b.Visibility = ViewStates.Visible;
			b.Click += (s, e) => { handler?.Invoke(this, new DialogClickEventArgs(whichButton)); Dismiss(); };
		}
		internal void SetItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
		{
			Items = items; CheckedItem = checkedItem; itemHandler = handler;
			ListView = new ListView(Context) { ChoiceMode = checkedItem >= 0 ? ChoiceMode.Single : ChoiceMode.None };
			if (checkedItem >= 0) ListView.SetItemChecked(checkedItem, true);
		}
		// A list item chosen: its handler hears of it (single-choice lists stay open, as on Android).
		internal void ChooseItem(int which)
		{
			CheckedItem = which;
			ListView?.SetItemChecked(which, true);
			itemHandler?.Invoke(this, new DialogClickEventArgs(which));
		}

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			string title, message;
			View view;
			bool cancelable = true;
			IDialogInterfaceOnCancelListener cancelListener;
			readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();
			string[] items; int checkedItem = -1; EventHandler<DialogClickEventArgs> itemHandler;
			public Builder(Context context) { this.context = context; }
			public Builder SetTitle(string title) { this.title = title; return this; }
			public Builder SetMessage(string message) { this.message = message; return this; }
			public Builder SetMessage(ICharSequence message) => SetMessage(message?.ToString());
			public Builder SetView(View view) { this.view = view; return this; }
			public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
			public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener onCancelListener) { cancelListener = onCancelListener; return this; }
			Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler) { buttons.Add(((int)which, text, handler)); return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler);
			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, context.GetString(textId), handler);
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler);
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler);
			public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) { this.items = items; this.checkedItem = checkedItem; itemHandler = handler; return this; }
			internal virtual AlertDialog NewDialog(Context context) => new AlertDialog(context);
			public AlertDialog Create()
			{
				var d = NewDialog(context);
				d.SetTitle(title);
				d.SetMessage(message);
				if (view != null) d.SetView(view);
				d.SetCancelable(cancelable);
				if (cancelListener != null) d.SetOnCancelListener(cancelListener);
				foreach (var b in buttons) d.SetButton(b.which, b.text, b.handler);
				if (items != null) d.SetItems(items, checkedItem, itemHandler);
				return d;
			}
			public AlertDialog Show() { var d = Create(); d.Show(); return d; }
		}
	}

	public class ProgressDialog : AlertDialog
	{
		/// <summary>
		/// The theme is ignored in this stub; Android styles the dialog with it.
		/// </summary>
		public ProgressDialog(Context context, int theme) : base(context) { }
		public bool Indeterminate { get; set; }
	}

	public class DatePickerDialog : AlertDialog
	{
		public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
		{
			UpdateDate(year, monthOfYear, dayOfMonth);
			// The listener hears from the dialog's date picker view, as on Android.
			var picker = new Android.Widget.DatePicker(context);
			SetView(picker);
			// OK reports the date stored by UpdateDate, which is never passed to the picker or
			// read back from it; Android hands the listener the picker's current date.
			SetButton((int)DialogButtonType.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => callBack?.Invoke(picker, new DateSetEventArgs(Year, MonthOfYear, DayOfMonth)));
		}
		internal int Year { get; private set; }
		internal int MonthOfYear { get; private set; }
		internal int DayOfMonth { get; private set; }
		internal void UpdateDate(int year, int monthOfYear, int dayOfMonth) { Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
		public class DateSetEventArgs : EventArgs
		{
			internal DateSetEventArgs(int year, int monthOfYear, int dayOfMonth) { Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
			public int Year { get; }
			public int MonthOfYear { get; }
			public int DayOfMonth { get; }
		}
	}

	public class TimePickerDialog : AlertDialog
	{
		/// <summary>
		/// is24HourView is ignored in this stub; Android uses it for the picker's clock format.
		/// </summary>
		public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView) : base(context)
		{
			UpdateTime(hourOfDay, minute);
			var picker = new Android.Widget.TimePicker(context);
			SetView(picker);
			// As in the date dialog, OK reports the stored time rather than the picker's, unlike
			// Android.
			SetButton((int)DialogButtonType.Positive, context.GetString(Android.Resource.String.Ok), (s, e) => callBack?.Invoke(picker, new TimeSetEventArgs(HourOfDay, Minute)));
		}
		internal int HourOfDay { get; private set; }
		internal int Minute { get; private set; }
		internal void UpdateTime(int hourOfDay, int minute) { HourOfDay = hourOfDay; Minute = minute; }
		public class TimeSetEventArgs : EventArgs
		{
			internal TimeSetEventArgs(int hourOfDay, int minute) { HourOfDay = hourOfDay; Minute = minute; }
			public int HourOfDay { get; }
			public int Minute { get; }
		}
	}

	// The platform (non-support) fragments: only PreferenceFragment screens use them.
	public class Fragment : Java.Lang.Object
	{
		public Activity Activity { get; internal set; }
		public View View { get; internal set; }
		public Content.Res.Resources Resources => Activity.Resources;
		public virtual void OnCreate(Bundle savedInstanceState) { }
		internal virtual View CreateView(LayoutInflater inflater, ViewGroup container) => null;
		public virtual void OnResume() { }
		public virtual void OnDestroy() { }
		public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		public void StartActivityForResult(Intent intent, int requestCode) { lock (Device.Started) Device.Started.Add(new ActivityStart(this, intent, requestCode)); }
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly Activity Host;
		internal readonly List<Fragment> Fragments = new List<Fragment>();
		internal FragmentManager(Activity host) { Host = host; }
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<(int container, Fragment fragment)> replaces = new List<(int, Fragment)>();
		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) { replaces.Add((containerViewId, fragment)); return this; }
		// Runs on the UI queue: the old fragments go, the new one is created and its view put in the container.
		public int Commit()
		{
			Device.Post(() =>
			{
				foreach (var (container, fragment) in replaces)
				{
					var group = manager.Host.FindViewById(container) as ViewGroup;
					// Every fragment the manager holds is destroyed, whatever its container;
					// Android's replace removes only the fragments that were added to that
					// container.
					foreach (var old in manager.Fragments.ToList()) { old.OnDestroy(); manager.Fragments.Remove(old); }
					group?.RemoveAllViews();
					fragment.Activity = manager.Host;
					manager.Fragments.Add(fragment);
					fragment.OnCreate(null);
					fragment.View = fragment.CreateView(manager.Host.LayoutInflater, group);
					if (fragment.View != null) group?.AddView(fragment.View);
					fragment.OnResume();
				}
			});
			// Always 0 in this stub; Android returns a negative number for a transaction that was
			// not added to the back stack.
			return 0;
		}
	}

	public class Notification : Java.Lang.Object
	{
		public NotificationFlags Flags { get; set; }
		internal string Title, Text, ChannelId;
		internal int SmallIcon, Number;
		internal PendingIntent ContentIntent;
	}
	[Flags] public enum NotificationFlags { AutoCancel = 16, ForegroundService = 64 }
	[Flags] public enum NotificationDefaults { All = -1 }
	public enum NotificationImportance { Default = 3 }
	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
		internal string Id { get; }
		internal string Name { get; }
		internal NotificationImportance Importance { get; }
	}
	public class NotificationManager : Java.Lang.Object
	{
		// Posted notifications by id, and the channels made.
		internal readonly Dictionary<int, Notification> Posted = new Dictionary<int, Notification>();
		internal readonly List<NotificationChannel> Channels = new List<NotificationChannel>();
		public void Notify(int id, Notification notification) { lock (Posted) Posted[id] = notification; }
		public void CancelAll() { lock (Posted) Posted.Clear(); }
		/// <summary>
		/// Channels are appended, so a channel created twice is listed twice; Android keeps one
		/// channel per id and updates it.
		/// </summary>
		public void CreateNotificationChannels(IList<NotificationChannel> channels) => Channels.AddRange(channels);
	}
	[Flags] public enum PendingIntentFlags { OneShot = 0x40000000, UpdateCurrent = 0x8000000 }
	public class PendingIntent : Java.Lang.Object
	{
		PendingIntent(Intent intent) { Intent = intent; }
		internal Intent Intent { get; }
		/// <summary>
		/// requestCode and flags are ignored, so each call gives a new PendingIntent; Android
		/// matches an existing one and applies flags such as UpdateCurrent.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
	}
}

// Stand-in for Android.Views (views and view groups holding their state and raising their events, menus, inflaters, motion events, windows).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;
using Android.Views.InputMethods;

namespace Android.Views
{
	using Animation = Android.Views.Animations.Animation;

	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	[Flags]
	public enum GravityFlags { CenterHorizontal = 1, Right = 5, CenterVertical = 16, Center = 17, Top = 48 }
	public enum FocusSearchDirection { Down = 130 }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }
	public enum Keycode { Back = 4 }
	public enum ShowAsAction { Never = 0 }
	[Flags]
	public enum SoftInput { StateHidden = 2, AdjustResize = 16 }
	public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }
	public enum SurfaceType { PushBuffers = 3 }
	public enum WindowFeatures { NoTitle = 1 }
	[Flags]
	public enum WindowManagerFlags { Fullscreen = 0x400 }

	public interface IViewParent : IJavaObject { }
	sealed class CalledFromWrongThreadException : Java.Lang.RuntimeException
	{
		internal CalledFromWrongThreadException() : base("Only the original thread that created a view hierarchy can touch its views.") { }
	}

	public class View : Java.Lang.Object
	{
		Context context;
		IOnClickListener clickListener; EventHandler click;
		IOnLongClickListener longClickListener; EventHandler<LongClickEventArgs> longClick;
		IOnTouchListener touchListener;
		IOnFocusChangeListener focusListener; EventHandler<FocusChangeEventArgs> focusChange;
		public View(Context context) { this.context = context; }
		public View(Context context, IAttributeSet attrs) : this(context) { }
		protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Context Context => context;
		public virtual int Id { get; set; } = -1;
		public Java.Lang.Object Tag { get; set; }
		ViewStates visibility;
		public virtual ViewStates Visibility { get => visibility; set { if (visibility != value) CheckThread(); visibility = value; } }
		public virtual bool Enabled { get; set; } = true;
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		internal bool IsFocused { get; private set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public Drawable Background { get; set; }
		public ColorStateList BackgroundTintList { get; set; }
		public IViewParent Parent { get; internal set; }
		public int Width { get; internal set; }
		public int Height { get; internal set; }
		public int Left { get; internal set; }
		public int Top { get; internal set; }
		// Nothing lays views out: a view reaches to the right edge of the screen, as a full-width field does on a portrait phone.
		public int Right { get; internal set; } = Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels;
		public float Elevation { get; set; }
		public float TranslationZ { get; set; }
		// Shown when it and all its parents are visible and it hangs in a window.
		public bool IsShown
		{
			get
			{
				for (View v = this; ; v = (View)v.Parent)
				{
					if (v.Visibility != ViewStates.Visible) return false;
					if (v.Parent == null) return v.IsWindowRoot;
				}
			}
		}
		internal bool IsWindowRoot;
		// As Android's view root does: a view in a window changes only on the UI thread.
		internal void CheckThread()
		{
			if (!Device.IsUiThread && Root.IsWindowRoot) throw new CalledFromWrongThreadException();
		}
		public IBinder WindowToken => IsShown ? WindowBinder.Instance : null;
		sealed class WindowBinder : Java.Lang.Object, IBinder { public static readonly WindowBinder Instance = new WindowBinder(); }

		public IOnFocusChangeListener OnFocusChangeListener { get => focusListener; set { focusListener = value; focusChange = null; } }
		public event EventHandler<FocusChangeEventArgs> FocusChange { add { focusChange += value; focusListener = null; } remove { focusChange -= value; } }
		public event EventHandler Click { add { click += value; clickListener = null; } remove { click -= value; } }
		public event EventHandler<LongClickEventArgs> LongClick { add { longClick += value; longClickListener = null; } remove { longClick -= value; } }
		public void SetOnClickListener(IOnClickListener l) { clickListener = l; click = null; Clickable = true; }
		public void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; longClick = null; LongClickable = true; }
		public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;

		public virtual bool PerformClick()
		{
			if (clickListener != null) { clickListener.OnClick(this); return true; }
			if (click != null) { click(this, EventArgs.Empty); return true; }
			return false;
		}
		internal bool PerformLongClick()
		{
			if (longClickListener != null) return longClickListener.OnLongClick(this);
			if (longClick != null) { var e = new LongClickEventArgs(true); longClick(this, e); return e.Handled; }
			return false;
		}
		// Touch listener first, then the view's own OnTouchEvent, as Android dispatches a touch.
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (Enabled && touchListener != null && touchListener.OnTouch(this, e)) return true;
			return OnTouchEvent(e);
		}
		public virtual bool OnTouchEvent(MotionEvent e)
		{
			// Here only Up on an enabled view does anything, and it clicks wherever the touch
			// lands. Android returns true for every action on a clickable view, even a disabled
			// one.
			if (Enabled && e.Action == MotionEventActions.Up && (Clickable || clickListener != null || click != null)) return PerformClick();
			return false;
		}
		protected virtual void OnDraw(Canvas canvas) { }
		public virtual IInputConnection OnCreateInputConnection(EditorInfo outAttrs) => null;

		public bool RequestFocus() => RequestFocus(FocusSearchDirection.Down);
		public bool RequestFocus(FocusSearchDirection direction)
		{
			// Here focus is always given and true returned. Android refuses focus, returning
			// false, to a view that is not focusable, visible and enabled.
			if (IsFocused) return true;
			if (Root is View root) root.Traverse().FirstOrDefault(v => v.IsFocused)?.SetFocused(false);
			SetFocused(true);
			return true;
		}
		public void ClearFocus() { if (IsFocused) SetFocused(false); }
		void SetFocused(bool f)
		{
			IsFocused = f;
			if (focusListener != null) focusListener.OnFocusChange(this, f);
			else focusChange?.Invoke(this, new FocusChangeEventArgs(f));
		}
		internal View Root { get { var v = this; while (v.Parent is View p) v = p; return v; } }
		internal virtual IEnumerable<View> Traverse() { yield return this; }

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		public View FindViewById(int id) => id == -1 ? null : Traverse().FirstOrDefault(v => v.Id == id);

		public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
		public void SetBackgroundDrawable(Drawable background) => Background = background;
		public void SetBackgroundResource(int resid) => Background = resid == 0 ? null : context?.Resources.GetDrawable(resid) ?? Resources.System.GetDrawable(resid);
		/// <summary>
		/// Padding is dropped here; Android keeps it and uses it in layout.
		/// </summary>
		public void SetPadding(int left, int top, int right, int bottom) { }
		/// <summary>
		/// This uses the view's own Left and Top, with no parent offsets or clipping. Android gives
		/// the rectangle in window coordinates, clipped by its parents.
		/// </summary>
		public bool GetGlobalVisibleRect(Rect r) { r.Set(Left, Top, Left + Width, Top + Height); return IsShown; }
		/// <summary>
		/// This and the next two do nothing here, as nothing is laid out or drawn.
		/// </summary>
		public void RequestLayout() { }
		public void Invalidate() { }
		public void SetWillNotDraw(bool willNotDraw) { }
		internal Animation Animation { get; private set; }
		public void StartAnimation(Animation animation) { Animation = animation; }
		public bool PostDelayed(Action action, long delayMillis) { Device.Post(action, delayMillis); return true; }

		public interface IOnClickListener : IJavaObject { void OnClick(View v); }
		public interface IOnLongClickListener : IJavaObject { bool OnLongClick(View v); }
		public interface IOnTouchListener : IJavaObject { bool OnTouch(View v, MotionEvent e); }
		public interface IOnFocusChangeListener : IJavaObject { void OnFocusChange(View v, bool hasFocus); }
		public class LongClickEventArgs : EventArgs
		{
			internal LongClickEventArgs(bool handled) { Handled = handled; }
			internal bool Handled { get; set; }
		}
		public class FocusChangeEventArgs : EventArgs
		{
			internal FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
			public bool HasFocus { get; }
		}
	}

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();
		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		public void AddView(View child) => AddView(child, -1, child.LayoutParameters);
		public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters);
		public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		internal void AddView(View child, int index, LayoutParams @params)
		{
			if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.LayoutParameters = @params ?? child.LayoutParameters ?? DefaultLayoutParams();
			child.Parent = this;
			// An index past the end appends the child here; Android throws
			// IndexOutOfBoundsException.
			if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
		}
		public void RemoveView(View view) { if (children.Remove(view)) view.Parent = null; }
		public void RemoveViewAt(int index) => RemoveView(children[index]);
		public void RemoveViews(int start, int count) { foreach (var v in children.Skip(start).Take(count).ToList()) RemoveView(v); }
		public void RemoveAllViews() { foreach (var v in children.ToList()) RemoveView(v); }
		// Layout parameters of this group's kind (its nearest nested LayoutParams class), as Android generates them for a child.
		internal LayoutParams DefaultLayoutParams()
		{
			for (var t = GetType(); t != null; t = t.BaseType)
				if (t.GetNestedType("LayoutParams")?.GetConstructor(new[] { typeof(int), typeof(int) }) is System.Reflection.ConstructorInfo c)
					return (LayoutParams)c.Invoke(new object[] { LayoutParams.WrapContent, LayoutParams.WrapContent });
			return new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		}
		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;
		/// <summary>
		/// There is no hit testing here, so children never receive a touch. Unless the group
		/// intercepts, only its own listener and OnTouchEvent see it. Android routes the event to
		/// the child under the point.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e) => OnInterceptTouchEvent(e) ? OnTouchEvent(e) : base.DispatchTouchEvent(e);
		internal override IEnumerable<View> Traverse()
		{
			yield return this;
			foreach (var c in children.ToList()) foreach (var v in c.Traverse()) yield return v;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, FillParent = -1, WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			internal LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }
			public int Width { get; set; }
			public int Height { get; set; }
		}
		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			internal MarginLayoutParams(MarginLayoutParams source) : base(source) { SetMargins(source.LeftMargin, source.TopMargin, source.RightMargin, source.BottomMargin); }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}
	}

	public abstract class LayoutInflater : Java.Lang.Object
	{
		private protected LayoutInflater(Context context) { Context = context; }
		internal Context Context { get; }
		public static LayoutInflater From(Context context) => new DeviceLayoutInflater(context);
		public static LayoutInflater FromContext(Context context) => From(context);
		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = Layouts.Create(Context, resource, root);
			if (root != null && attachToRoot) { root.AddView(view); return root; }
			return view;
		}
		sealed class DeviceLayoutInflater : LayoutInflater { public DeviceLayoutInflater(Context context) : base(context) { } }
	}

	// Makes the view tree of a layout resource from the app's layout XML, and fills a menu from its menu XML.
	static class Layouts
	{
		static Dictionary<string, Type> types;
		static readonly System.Xml.Linq.XNamespace A = "http://schemas.android.com/apk/res/android";

		internal static View Create(Context context, int layoutId, ViewGroup parent)
		{
			var xml = AppResources.Xml("layout", layoutId) ?? throw new Java.Lang.RuntimeException("Resource ID #0x" + layoutId.ToString("x") + " is not a layout");
			var view = Build(context, xml);
			if (parent != null) view.LayoutParameters ??= parent.DefaultLayoutParams();
			return view;
		}

		static View Build(Context context, System.Xml.Linq.XElement e)
		{
			var tag = e.Name.LocalName;
			var type = ViewType(tag) ?? throw new Java.Lang.RuntimeException("Binary XML file: Error inflating class " + tag);
			var ctor = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
			var view = (View)(ctor != null ? ctor.Invoke(new object[] { context, new Attributes() }) : Activator.CreateInstance(type, context));
			// Only id, visibility, enabled, an "@" background, text, hint, orientation and checked
			// are read from the XML. Sizes, margins and every other attribute Android's inflater
			// applies are ignored.
			string Attr(string name) => e.Attribute(A + name)?.Value;
			if (Attr("id") is string id) view.Id = IdOf(id);
			if (Attr("visibility") is string vis) view.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if (Attr("enabled") is string en) view.Enabled = en == "true";
			if (Attr("background") is string bg && bg.StartsWith("@")) view.Background = context.Resources.GetDrawable(AppResources.Id(bg.Substring(1, bg.IndexOf('/') - 1), bg.Substring(bg.IndexOf('/') + 1)));
			if (view is Widget.TextView tv)
			{
				if (Attr("text") is string text) tv.Text = Text(context, text);
				if (Attr("hint") is string hint) tv.Hint = Text(context, hint);
			}
			if (view is Widget.LinearLayout ll && Attr("orientation") is string o) ll.Orientation = o == "vertical" ? Widget.Orientation.Vertical : Widget.Orientation.Horizontal;
			if (view is Widget.CompoundButton cb && Attr("checked") is string c) cb.Checked = c == "true";
			if (view is ViewGroup g)
				foreach (var child in e.Elements())
				{
					var v = Build(context, child);
					g.AddView(v);
					if (view is Support.Design.Widget.BottomNavigationView nav && v is Support.Design.Internal.BottomNavigationItemView)
						nav.Menu.Add(0, v.Id, nav.Menu.Size(), Text(context, child.Attribute(A + "title")?.Value ?? AppResources.Name("Id", v.Id)));
				}
			return view;
		}
		sealed class Attributes : Java.Lang.Object, IAttributeSet { }

		// "@+id/x", "@id/x" (the app's ids) and "@android:id/x" (the framework's).
		static int IdOf(string value)
		{
			var i = value.IndexOf('/');
			return AppResources.Id("Id", (value.StartsWith("@android:") ? "android:" : "") + value.Substring(i + 1));
		}
		static string Text(Context context, string value) => value.StartsWith("@string/") ? context.GetString(AppResources.Id("String", value.Substring(8))) : value;

		// Platform widgets by short name; support, binding and app views by full name (Java package names are the namespaces in lower case).
		static Type ViewType(string tag)
		{
			if (types == null)
			{
				var all = new Dictionary<string, Type>();
				foreach (var a in new[] { typeof(View).Assembly, AppResources.Resource?.Assembly }.Where(a => a != null))
					foreach (var t in a.GetTypes().Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && t.FullName != null))
						all.TryAdd(t.FullName.ToLowerInvariant(), t);
				types = all;
			}
			var key = tag.ToLowerInvariant();
			if (key.Contains('.')) return types.TryGetValue(key, out var t1) ? t1 : null;
			foreach (var ns in new[] { "android.widget.", "android.views.", "android.webkit." })
				if (types.TryGetValue(ns + key, out var t2)) return t2;
			return null;
		}

		internal static void InflateMenu(Context context, int menuRes, IMenu menu)
		{
			var xml = AppResources.Xml("menu", menuRes) ?? throw new Java.Lang.RuntimeException("Resource ID #0x" + menuRes.ToString("x") + " is not a menu");
			foreach (var item in xml.Descendants("item"))
			{
				var m = menu.Add(0, item.Attribute(A + "id") is System.Xml.Linq.XAttribute id ? IdOf(id.Value) : 0, menu.Size(), Text(context, item.Attribute(A + "title")?.Value ?? ""));
				if (item.Attribute(A + "visible")?.Value == "false") m.SetVisible(false);
			}
		}
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;
		public MenuInflater(Context context) { this.context = context; }
		public void Inflate(int menuRes, IMenu menu) => Layouts.InflateMenu(context, menuRes, menu);
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem FindItem(int id);
		IMenuItem Add(int groupId, int itemId, int order, string title);
		int Size();
		IMenuItem GetItem(int index);
	}

	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		bool IsEnabled { get; }
		bool IsVisible { get; }
		IMenuItem SetTitle(string title);
		IMenuItem SetVisible(bool visible);
		IMenuItem SetEnabled(bool enabled);
		IMenuItem SetIcon(int iconRes);
		IMenuItem SetShowAsAction(ShowAsAction actionEnum);
	}

	// An options, popup or action-mode menu: items in order.
	sealed class Menu : Java.Lang.Object, IMenu
	{
		public readonly List<MenuItem> Items = new List<MenuItem>();
		public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
		/// <summary>
		/// The order argument is ignored and each item is appended. Android sorts a menu's items by
		/// their order.
		/// </summary>
		public IMenuItem Add(int groupId, int itemId, int order, string title) { var i = new MenuItem(itemId, title); Items.Add(i); return i; }
		public int Size() => Items.Count;
		public IMenuItem GetItem(int index) => Items[index];
	}

	sealed class MenuItem : Java.Lang.Object, IMenuItem
	{
		public MenuItem(int id, string title) { ItemId = id; TitleText = title; }
		public int ItemId { get; }
		public string TitleText { get; private set; }
		public bool IsEnabled { get; private set; } = true;
		public bool IsVisible { get; private set; } = true;
		public int IconRes { get; private set; }
		public ShowAsAction ShowAsAction { get; private set; }
		public IMenuItem SetTitle(string title) { TitleText = title; return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		public IMenuItem SetIcon(int iconRes) { IconRes = iconRes; return this; }
		public IMenuItem SetShowAsAction(ShowAsAction actionEnum) { ShowAsAction = actionEnum; return this; }
		public override string ToString() => TitleText;
	}

	public abstract class ActionMode : Java.Lang.Object
	{
		public string Title { get; set; }
		public MenuInflater MenuInflater { get; protected set; }
		public abstract void Finish();
		public interface ICallback : IJavaObject
		{
			bool OnCreateActionMode(ActionMode mode, IMenu menu);
			bool OnPrepareActionMode(ActionMode mode, IMenu menu);
			bool OnActionItemClicked(ActionMode mode, IMenuItem item);
			void OnDestroyActionMode(ActionMode mode);
		}
	}

	// The action mode an activity or list starts: its menu, made by the callback, until Finish.
	sealed class DeviceActionMode : ActionMode
	{
		readonly ICallback callback;
		public readonly Menu Menu = new Menu();
		public bool Finished;
		public DeviceActionMode(Context context, ICallback callback)
		{
			this.callback = callback;
			MenuInflater = new MenuInflater(context);
		}
		public bool Start() => callback.OnCreateActionMode(this, Menu) && (callback.OnPrepareActionMode(this, Menu) || true);
		public bool Click(IMenuItem item) => callback.OnActionItemClicked(this, item);
		public override void Finish() { if (Finished) return; Finished = true; callback.OnDestroyActionMode(this); Ended?.Invoke(); }
		internal Action Ended;
	}

	public class InputEvent : Java.Lang.Object { }
	public class KeyEvent : InputEvent
	{
		internal KeyEvent(Keycode code) { KeyCode = code; }
		internal Keycode KeyCode { get; }
	}

	public sealed class MotionEvent : InputEvent
	{
		readonly float x, y;
		internal MotionEvent(MotionEventActions action, float x, float y) { Action = action; this.x = x; this.y = y; }
		public MotionEventActions Action { get; }
		public MotionEventActions ActionMasked => Action;
		public float RawX => x;
		public float RawY => y;
		public float GetX() => x;
		public float GetY() => y;
		public static MotionEvent Obtain(MotionEvent other) => new MotionEvent(other.Action, other.x, other.y);
	}

	public class GestureDetector : Java.Lang.Object
	{
		/// <summary>
		/// This always returns false and never calls a listener; Android's detector recognises
		/// taps, flings and scrolls.
		/// </summary>
		public bool OnTouchEvent(MotionEvent ev) => false;
	}

	public abstract class OrientationEventListener : Java.Lang.Object
	{
		protected OrientationEventListener(Context context, Hardware.SensorDelay rate) { }
		public abstract void OnOrientationChanged(int orientation);
	}

	public abstract class Window : Java.Lang.Object
	{
		public abstract View DecorView { get; }
		internal WindowManagerFlags Flags { get; private set; }
		public void AddFlags(WindowManagerFlags flags) { Flags |= flags; }
	}
	// A window around a view tree: an activity's or a dialog's.
	sealed class DeviceWindow : Window
	{
		readonly View decor;
		public DeviceWindow(View decor) { this.decor = decor; decor.IsWindowRoot = true; }
		public override View DecorView => decor;
	}

	public interface IWindowManager : IJavaObject { Display DefaultDisplay { get; } }
	sealed class WindowManager : Java.Lang.Object, IWindowManager
	{
		public static readonly WindowManager Instance = new WindowManager();
		public Display DefaultDisplay { get; } = new Display();
	}

	public sealed class Display : Java.Lang.Object
	{
		internal Display() { }
		/// <summary>
		/// This is fixed at Rotation0; Android reports the display's current rotation.
		/// </summary>
		public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;
		public void GetSize(Point outSize) { var m = Resources.System.DisplayMetrics; outSize.X = m.WidthPixels; outSize.Y = m.HeightPixels; }
	}

	public interface ISurfaceHolder : IJavaObject
	{
		void SetType(SurfaceType type);
		void AddCallback(ISurfaceHolderCallback callback);
	}
	public interface ISurfaceHolderCallback : IJavaObject
	{
		void SurfaceCreated(ISurfaceHolder holder);
		void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);
		void SurfaceDestroyed(ISurfaceHolder holder);
	}

	public class SurfaceView : View
	{
		public SurfaceView(Context context) : base(context) { }
		public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public SurfaceView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public ISurfaceHolder Holder { get; } = new SurfaceHolder();
		// The surface is made once the screen is shown: its callbacks hear of it being created and sized.
		sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
		{
			public void SetType(SurfaceType type) { }
			/// <summary>
			/// The size passed is always 1080 by 1920, whatever the view's size. Android reports
			/// the surface's own size and calls back again as it changes.
			/// </summary>
			public void AddCallback(ISurfaceHolderCallback callback) => Device.Post(() => { callback.SurfaceCreated(this); callback.SurfaceChanged(this, Format.Unknown, 1080, 1920); });
		}
	}
}

// Stand-in for Android.Support.Design.Widget (TextInputLayout, FloatingActionButton, BottomNavigationView, Snackbar).
using System;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Android.Support.Design.Widget
{
	public class TextInputLayout : LinearLayout
	{
		public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		// The EditText inside the layout.
		public EditText EditText => Traverse().OfType<EditText>().FirstOrDefault();
		public string Hint { get; set; }
	}

	public class FloatingActionButton : ImageButton
	{
		public FloatingActionButton(Context context) : base(context) { }
		public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public int Size { get; set; }
		public int CustomSize { get; set; }
		public void Show() => Visibility = ViewStates.Visible;
		public void Hide() => Visibility = ViewStates.Gone;
	}

	public class BottomNavigationView : FrameLayout
	{
		int selected;
		public BottomNavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal IMenu Menu { get; } = new Views.Menu();
		public ColorStateList ItemIconTintList { get; set; }
		// Selecting an item (in code or by the user) tells the handlers; the selection stays when one takes it.
		public int SelectedItemId
		{
			get => selected;
			set
			{
				var item = Menu.FindItem(value);
				if (item == null) return;
				var e = new NavigationItemSelectedEventArgs(true, item);
				NavigationItemSelected?.Invoke(this, e);
				if (e.Handled) selected = value;
			}
		}
		public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;
		public class NavigationItemSelectedEventArgs : EventArgs
		{
			internal NavigationItemSelectedEventArgs(bool handled, IMenuItem item) { Handled = handled; Item = item; }
			internal bool Handled { get; set; }
			public IMenuItem Item { get; }
		}
	}

	public sealed class Snackbar : Java.Lang.Object
	{
		readonly string text;
		Action<View> action;
		// Its view is the app's design_layout_snackbar_include (snackbar_text, snackbar_action) in a bar.
		Snackbar(View view, string text)
		{
			this.text = text;
			var bar = new SnackbarLayout(view.Context) { LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) };
			var layout = AppResources.Id("Layout", "design_layout_snackbar_include");
			if (layout != 0) LayoutInflater.From(view.Context).Inflate(layout, bar, true);
			if (bar.FindViewById(AppResources.Id("Id", "snackbar_text")) is TextView t) t.Text = text;
			View = bar;
		}
		public View View { get; }
		internal string Text => text;
		internal string ActionText { get; private set; }
		public bool IsShown { get; private set; }
		/// <summary>
		/// The duration is ignored, so a shown bar stays until it is dismissed or its action runs,
		/// unlike Android, where it times out after the duration.
		/// </summary>
		public static Snackbar Make(View view, string text, int duration) => new Snackbar(view, text);
		public static Snackbar Make(View view, ICharSequence text, int duration) => new Snackbar(view, text?.ToString());
		/// <summary>
		/// Unlike Android, an empty text or a null handler does not hide the action button here;
		/// the button's text is just set.
		/// </summary>
		public Snackbar SetAction(string text, Action<View> clickHandler)
		{
			ActionText = text; action = clickHandler;
			if (View.FindViewById(AppResources.Id("Id", "snackbar_action")) is TextView b) b.Text = text;
			return this;
		}
		public void Show() { if (IsShown) return; IsShown = true; lock (Device.Toasts) Device.Toasts.Add(text); lock (Device.Windows) Device.Windows.Add(this); }
		public void Dismiss() { IsShown = false; lock (Device.Windows) Device.Windows.Remove(this); }
		// The action button pressed: the handler runs and the bar goes.
		internal void PerformAction() { action?.Invoke(View); Dismiss(); }
		sealed class SnackbarLayout : LinearLayout { public SnackbarLayout(Context context) : base(context) { } }
	}
}

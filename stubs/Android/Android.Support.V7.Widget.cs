// Stand-in for Android.Support.V7.Widget (CardView, Toolbar, the AppCompat popup menu).
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V7.Widget
{
	public class CardView : FrameLayout
	{
		public CardView(Context context) : base(context) { }
		public CardView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// These are only stored here; a real CardView draws them.
		/// </summary>
		public float CardElevation { get; set; }
		public float Radius { get; set; }
		public bool UseCompatPadding { get; set; }
		internal int CardBackgroundColor { get; private set; }
		public void SetCardBackgroundColor(int color) => CardBackgroundColor = color;
	}

	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	// The AppCompat popup menu behaves as the platform one.
	public class PopupMenu : Android.Widget.PopupMenu
	{
		public PopupMenu(Context context, View anchor) : base(context, anchor) { }
	}
}

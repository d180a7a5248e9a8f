// Stand-in for Android.Support.Design.Internal (the bottom navigation's item view).
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Android.Support.Design.Internal
{
	public class BottomNavigationItemView : FrameLayout
	{
		public BottomNavigationItemView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		// Touching an item selects it in its navigation bar.
		public override bool PerformClick()
		{
			for (var p = Parent; p != null; p = (p as Android.Views.View)?.Parent)
				if (p is Widget.BottomNavigationView bar) { bar.SelectedItemId = Id; return true; }
			return base.PerformClick();
		}
	}
}

// Stand-in for Android.Support.Design.Internal (the bottom navigation's item view).
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Android.Support.Design.Internal
{
	public class BottomNavigationItemView : FrameLayout
	{
		public BottomNavigationItemView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

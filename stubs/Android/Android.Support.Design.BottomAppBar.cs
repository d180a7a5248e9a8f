// Stand-in for Android.Support.Design.BottomAppBar (the bottom app bar, a toolbar).
using Android.Content;
using Android.Util;

namespace Android.Support.Design.BottomAppBar
{
	public class BottomAppBar : V7.Widget.Toolbar
	{
		public BottomAppBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

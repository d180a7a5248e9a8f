// Stand-in for Com.Readystatesoftware.Viewbadger (a badge: a text view shown on a target view).
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Com.Readystatesoftware.Viewbadger
{
	public class BadgeView : TextView
	{
		public BadgeView(Context context, View target) : base(context) { Target = target; Visibility = ViewStates.Gone; }
		internal View Target { get; }
		public int BadgePosition { get; set; }
		public void Show() => Visibility = ViewStates.Visible;
		public void Hide() => Visibility = ViewStates.Gone;
	}
}

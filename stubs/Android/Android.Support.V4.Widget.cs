// Stand-in for Android.Support.V4.Widget (DrawerLayout opening and closing its drawer, SwipeRefreshLayout).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Support.V4.Widget
{
	using View = Android.Views.View;

	public class DrawerLayout : ViewGroup
	{
		IDrawerListener listener;
		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Gravity is ignored: one open flag stands for every drawer, and listeners get no slide or
		/// state-change calls.
		/// </summary>
		internal bool IsDrawerOpen(int gravity) => open;
		bool open;
		View Drawer => ChildCount > 1 ? GetChildAt(1) : null;
		internal void OpenDrawer(int gravity) { if (open) return; open = true; listener?.OnDrawerOpened(Drawer); }
		public void CloseDrawer(int gravity) { if (!open) return; open = false; listener?.OnDrawerClosed(Drawer); }
		public void SetDrawerListener(IDrawerListener listener) => this.listener = listener;
		public interface IDrawerListener : IJavaObject
		{
			void OnDrawerClosed(View drawerView);
			void OnDrawerOpened(View drawerView);
			void OnDrawerSlide(View drawerView, float slideOffset);
			void OnDrawerStateChanged(int newState);
		}
	}

	public class SwipeRefreshLayout : ViewGroup
	{
		public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public bool Refreshing { get; set; }
		internal int[] ColorScheme { get; private set; }
		public void SetColorScheme(params int[] colors) => ColorScheme = colors;
		public event EventHandler Refresh;
		// The user's pull: the layout shows it refreshes and tells the handlers.
		internal void PerformRefresh()
		{
			if (Refreshing) return;
			Refreshing = true;
			Refresh?.Invoke(this, EventArgs.Empty);
		}
	}
}

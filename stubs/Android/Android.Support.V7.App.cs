// Stand-in for Android.Support.V7.App (AppCompatActivity with its support action bar, the drawer toggle, the AppCompat alert dialog).
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Java.Lang;

namespace Android.Support.V7.App
{
	public class AppCompatActivity : FragmentActivity
	{
		ActionBar actionBar = new ActionBar();
		public ActionBar SupportActionBar => actionBar;
		internal Widget.Toolbar SupportToolbar { get; private set; }
		/// <summary>
		/// Height is fixed at 56 here, whatever the density; Android's ActionBar.Height gives the
		/// bar's height in pixels.
		/// </summary>
		public void SetSupportActionBar(Widget.Toolbar toolbar) { SupportToolbar = toolbar; actionBar = new ActionBar(); }
	}

	public class ActionBar : Java.Lang.Object
	{
		internal ActionBar() { }
		ICharSequence title;
		public string Title { get => title?.ToString(); set => title = value == null ? null : new Java.Lang.String(value); }
		public ICharSequence TitleFormatted { get => title; set => title = value; }
		public View CustomView { get; private set; }
		public int Height { get; } = 56;
		internal bool HomeButtonEnabled { get; private set; }
		internal bool DisplayHomeAsUpEnabled { get; private set; }
		internal bool DisplayShowCustomEnabled { get; private set; }
		public void SetHomeButtonEnabled(bool enabled) => HomeButtonEnabled = enabled;
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUpEnabled = showHomeAsUp;
		public void SetDisplayShowCustomEnabled(bool showCustom) => DisplayShowCustomEnabled = showCustom;
		public void SetCustomView(int resId) => CustomView = LayoutInflater.From(Android.App.Application.Context).Inflate(resId, null);
	}

	public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
	{
		readonly DrawerLayout drawer;
		public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, int openDrawerContentDescRes, int closeDrawerContentDescRes) { drawer = drawerLayout; }
		/// <summary>
		/// This does nothing here, and nor do the four drawer callbacks below; Android's toggle
		/// uses them to keep the drawer indicator in step with the drawer.
		/// </summary>
		public void SyncState() { }
		// The home (up) button opens or closes the drawer.
		public bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item?.ItemId != Android.Resource.Id.Home) return false;
			if (drawer.IsDrawerOpen(V4.View.GravityCompat.Start)) drawer.CloseDrawer(V4.View.GravityCompat.Start); else drawer.OpenDrawer(V4.View.GravityCompat.Start);
			return true;
		}
		public void OnDrawerOpened(View drawerView) { }
		public void OnDrawerClosed(View drawerView) { }
		public void OnDrawerSlide(View drawerView, float slideOffset) { }
		public void OnDrawerStateChanged(int newState) { }
	}

	// The AppCompat alert dialog behaves as the platform one.
	public class AlertDialog : Android.App.AlertDialog
	{
		internal AlertDialog(Context context) : base(context) { }
		public new class Builder : Android.App.AlertDialog.Builder
		{
			public Builder(Context context) : base(context) { }
			internal override Android.App.AlertDialog NewDialog(Context context) => new AlertDialog(context);
			public new AlertDialog Show() => (AlertDialog)base.Show();
		}
	}
}

/*
 * Base fragment that closes its host activity the first time the core raises
 * Utilities.UnauthorizedAccess, and puts a custom title view on the shared action bar. OnCreate
 * subscribes to the event and OnDestroy unsubscribes, so only live fragments react. The handler
 * also unsubscribes itself. Subclasses call SetFragmentTitleText to style the title view and set
 * its text.
 */
namespace com.torrolix.mobile.droid
{
	using Android.OS;
	using Android.Support.V7.App;
	using System;
	using Android.Content;
	using com.torrolix.mobile.core;
	using Android.Support.V7.Widget;

	using Android.Support.V4.Widget;

	public class BaseFragment : Android.Support.V4.App.Fragment
	{
		/// <summary>
		/// Read and written only while holding _unauthorizedExceptionLocker, so repeated or
		/// concurrent events finish the activity once.
		/// </summary>
		private bool _gotUnauthorizedException;
		private object _unauthorizedExceptionLocker = new object();
		protected int _frameHeight;
		/// <summary>
		/// Starts true, so the first CreateCustomTitleView call does the setup. That call clears it
		/// whether or not a view was installed, and later calls do nothing.
		/// </summary>
		protected bool _createFragmentHeader = true;

		public AppCompatActivity CompatActivity
		{
			get
			{
				// The direct cast throws if the host is not an AppCompatActivity, and yields null
				// while the fragment is detached.
				return (AppCompatActivity)Activity;
			}
		}

		public int FrameHeight
        {
            get
            {
				return _frameHeight;
            }

			set
			{
				_frameHeight = value; 
			}
        }

		public override void OnCreate(Bundle savedInstanceState)
		{
			Utilities.WriteLine("BaseFragment - OnCreate Called");
			base.OnCreate(savedInstanceState);

			// Subscribed before the title setup, so an event raised during OnCreate still reaches
			// this fragment.
			Utilities.UnauthorizedAccess += HandleUnauthorizedAccess;

			CreateCustomTitleView();
		}

		public override void OnDestroy()
		{
			Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;
			base.OnDestroy();
		}

		private void HandleUnauthorizedAccess(Object sender, EventArgs e)
		{
			lock (_unauthorizedExceptionLocker)
			{
				if (!_gotUnauthorizedException)
				{
					// Detaching inside the handler keeps later events from reaching a fragment
					// whose activity is already finishing.
					Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;

					// Only do this once
					_gotUnauthorizedException = true;

					((Android.App.Activity)CompatActivity).Finish();
				}
			}
		}

		protected void CreateCustomTitleView()
		{
			if (_createFragmentHeader)
			{
				//Create Custom view
				var actionBar = CompatActivity.SupportActionBar;
				// A custom view that another fragment already placed on the shared action bar is
				// kept, not replaced.
				if (actionBar.CustomView == null)
				{
					actionBar.SetDisplayShowCustomEnabled(true);
					actionBar.SetCustomView(Resource.Layout.fragment_title);
				}

				_createFragmentHeader = false;
			}
		}

		protected void SetFragmentTitleText(string titleText)
		{
			// Hidden or detached fragments leave the shared title alone, so a background fragment
			// cannot overwrite the visible one's text.
			if (!IsHidden && CompatActivity != null && CompatActivity.SupportActionBar != null)
            {
				// Make sure we have a customview. This will fail pretty much ONLY on the main screen
				// as this is for some reason needed when switching back to this fragment through the 
				// menu. Potentially the wrong way, but good enough for now.
				if (CompatActivity.SupportActionBar.CustomView == null)
                {
					CreateCustomTitleView();

				}

				if (CompatActivity.SupportActionBar.CustomView != null)
				{
					var view = CompatActivity.SupportActionBar.CustomView.FindViewById(Resource.Id.fragment_title_text) as Android.Widget.TextView;
					if (view != null)
					{
						// The text colour follows dark mode: white text in dark mode and black
						// text otherwise, on a transparent background.
						view.SetTextColor(Helpers.IsDarkMode() ? Android.Graphics.Color.White : Android.Graphics.Color.Black);
						view.SetBackgroundColor(Android.Graphics.Color.Transparent);

						view.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.Bold);
						view.TextFormatted = Helpers.ToSpannableString(titleText, Activity.Assets, "H");

					}
				}
			}
		}
    }
    
}

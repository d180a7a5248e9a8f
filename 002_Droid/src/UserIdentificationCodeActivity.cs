/*
 * Shows the current person's identification barcode on a portrait-only screen with an up arrow. On
 * creation it logs a screen view and sets the localized title. It then inflates the layout and
 * hands the person's render URL and the image view to the shared image download helper. Pressing
 * the up arrow acts like the back key.
 */
using Android.App;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Content.PM;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Graphics;
using Java.Net;
using Android.Content;
using Android.Database;
using Android.Support.V4.Content;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", 
		Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait)]
	public class UserIdentificationCodeActivity : AppCompatActivity
	{
		protected View _page;
		protected Application _app;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			// The cast throws if the application context is not this namespace's Application type,
			// which supplies the analytics tracker.
			_app = (Application)ApplicationContext;
			Helpers.CreateGAScreenView (_app.GATracker, "Barcode");

			SupportActionBar.Title = StringResourceAccessor.GetString (
				"IDENTIFICATION_CODE");
			SupportActionBar.SetHomeButtonEnabled (true);
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);
			// The layout must be set before FindViewById, or the image view lookup below finds
			// nothing.
			SetContentView (Resource.Layout.UserIdentificationCodeLayout);

			ImageView imgBarcode = FindViewById<ImageView> (
				Resource.Id.imgUserIdentificationCode);

			Helpers.BeginDownloadingImageAsync (CoreFacade.Instance.Person.ServiceIdRenderUrl, imgBarcode, true,
				null, null, 0, 0, null, null, false);
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			int id = item.ItemId;
			// This is the up arrow enabled in OnCreate; it closes the screen like the back key
			// rather than navigating to a parent activity.
			if (id == Android.Resource.Id.Home) {
				OnBackPressed ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}
			
	}
}

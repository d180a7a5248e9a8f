/*
 * Lists the fleet-management trips of one expense category, newest end date first, as rows with a
 * checkbox, distance, start date, route and minimap icon. The category and organization ids come
 * as intent extras. Trips are fetched asynchronously behind a non-cancelable progress dialog. Each
 * row's TripHolder in _trips records whether its checkbox is ticked, and Done passes the ticked
 * trips to MileageActivity through a shared application property. Tapping a minimap lays the
 * trip's overview image over the window, and tapping that image removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Service = com.torrolix.mobile.core.BL.Service;
using com.torrolix.mobile.resources;
using Android.Graphics;

namespace com.torrolix.mobile.droid
{
	[Activity (Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class FleetManagementTripsActivity : AppCompatActivity, View.IOnClickListener
	{
		protected LinearLayout _root;
        protected LinearLayout _scrollContent;
        protected ScrollView _scrollView;
        protected float CellHeightDp = 60;
        protected int CellHeightPix;
        protected ImageView _autoMileImage;

        protected FleetManagementTripList _tripList;

        /// <summary>
        /// Holds one holder per built row, in display order; Done reads the selection from here,
        /// not from the checkboxes.
        /// </summary>
        protected List<TripHolder> _trips = new List<TripHolder>();
        protected int _tripViewWidth = 200;
		protected string _categoryId;
        protected IMenu _menu;
        protected string _organization_id;
	    protected ExpenseCategory _category;
	    protected Organization _organization;
	    protected Service _service;
	    protected ProgressDialog _progressDialog;

        protected override async void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.Title = StringResourceAccessor.GetString("SELECT_TRIPS");
            _progressDialog = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDialog.SetMessage(StringResourceAccessor.GetString("MSG_LOADING_DATA"));
            _progressDialog.Indeterminate = true;
            _progressDialog.SetCancelable(false);

            Point screenSize = new Point();
            WindowManager.DefaultDisplay.GetSize(screenSize);
            // On a screen 1080 pixels wide, each row's info column becomes 540 pixels wide.
            _tripViewWidth = screenSize.X/2;
            CellHeightPix = (int) ScreenMetrics.DpToPixels (CellHeightDp, this);

            _root = new LinearLayout(this);
            _root.Orientation = Android.Widget.Orientation.Vertical;
            _root.LayoutParameters = new LinearLayout.LayoutParams((int)ViewGroup.LayoutParams.MatchParent, (int)ViewGroup.LayoutParams.MatchParent);
            _root.SetBackgroundColor(this.Resources.GetColor(Resource.Color.HinduPinkDay25));
            SetContentView(_root);
            
            _categoryId = this.Intent.GetStringExtra("param_category_id");
            _category = CoreFacade.Instance.GetExpenseCategory(_categoryId);
			_organization_id = this.Intent.GetStringExtra ("param_organization_id");
		    _organization = CoreFacade.Instance.GetOrganization(_organization_id);

		    if (_organization != null && _organization.Services != null)
		    {
		        // The first expense-management service supplies the tax account number passed to
		        // MileageActivity. It stays null when the organization or its services are
		        // missing.
		        _service = _organization.Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
		    }

		    try
            {
                _progressDialog.Show();
                _tripList = await CoreFacade.Instance.GetFleetManagementTrips(_categoryId);
                _tripList.Trips = _tripList.Trips.OrderByDescending(t => t.EndDate).ToList();
                _progressDialog.Dismiss();

                _scrollContent = new LinearLayout(this);
                _scrollContent.LayoutParameters = new LinearLayout.LayoutParams((int)ViewGroup.LayoutParams.MatchParent, (int)ViewGroup.LayoutParams.MatchParent);
                _scrollContent.Orientation = Android.Widget.Orientation.Vertical;

                _scrollView = new ScrollView(this);
                _scrollView.LayoutParameters = new LinearLayout.LayoutParams((int)ViewGroup.LayoutParams.MatchParent, (int)ViewGroup.LayoutParams.MatchParent);

                // A divider goes only between rows, so n trips give n - 1 dividers: 3 trips give
                // row, divider, row, divider, row.
                for (int i = 0; i < _tripList.Trips.Count; i++)
                {

                    View tripView = CreateTripView(_tripList.Trips[i]);
                    _scrollContent.AddView(tripView);

                    if((i + 1) < _tripList.Trips.Count) {
                        _scrollContent.AddView(CreateDivider());
                    }
                }

                _scrollView.AddView(_scrollContent);
                _root.AddView(_scrollView);
            }
            catch (Exception ex)
            {
                // A load failure only dismisses the dialog and logs the message; the scroll view
                // is never added, so the screen stays blank.
                _progressDialog.Dismiss();
                Utilities.WriteLine("Exception: {0}", ex.Message);
            }

        }

	    public override bool OnOptionsItemSelected(IMenuItem item)
	    {
	        if (item.ItemId == Android.Resource.Id.Home) {
                OnBackPressed();
	            return true;
	        }
	        if (item.ItemId == Resource.Id.action_done)
	        {
                List<TripHolder> tripHolders = _trips.Where(t => t.Selected).ToList();

                if (tripHolders.Count == 0) {
                    new Helpers.SKSnackBar(_root, StringResourceAccessor.GetString("NO_TRIP_SELECTED"), "", Helpers.SKSnackBar.Length.LONG);
                }
	            else
	            {
	                List<FleetManagementTrip> selectedTrips = new List<FleetManagementTrip>();
                    foreach (var item2 in tripHolders) {
                        selectedTrips.Add(item2.Trip);
                    }

	                // The selected trips are stored on the shared application object, not in the
	                // intent extras.
	                Application.TheApplication.FleetManagementTrips = selectedTrips;

	                Intent i = new Intent(this, typeof(MileageActivity));
	                i.PutExtra("param_organization_id", _organization_id);
	                i.PutExtra("param_account_id", _category.AccountingNumberId);
	                i.PutExtra("param_tax_account_number_selected", _service?.TaxAccountingNumberId);
	                i.PutExtra("param_category_id", _categoryId);
	                // OnActivityResult does not check request code 26; a returning result is
	                // judged only by its extras.
	                StartActivityForResult(i, 26);
	            }
	            return true;
	        }
	        return base.OnOptionsItemSelected(item);
	    }

	    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
	    {
	        base.OnActivityResult(requestCode, resultCode, data);
	        // The list closes only when the returned intent flags a changed expense record, and it
	        // passes the same result code and data to its own caller. Otherwise the user stays on
	        // the list.
	        if (data != null && data.GetBooleanExtra("param_expenserecord_changed", false))
	        {
	            SetResult(resultCode, data);
	            Finish();
	        }
	    }

	    private View CreateDivider()
        {
            View v = new LinearLayout(this);
            v.LayoutParameters = new LinearLayout.LayoutParams((int)ViewGroup.LayoutParams.MatchParent,2);
            v.SetBackgroundColor(Color.Black);
            return v;
        }

        private View CreateTripView(FleetManagementTrip trip)
        {
            
            TripHolder holder = new TripHolder()
            {
				Trip = trip,
                Selected = false
            };

            // The holder is registered as its row is built, so _trips keeps the on-screen order.
            _trips.Add(holder);
            View view = this.LayoutInflater.Inflate(Resource.Layout.list_item_fleetmanagement_trip, null);
            LinearLayout.LayoutParams param = new LinearLayout.LayoutParams((int)ViewGroup.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(80, this));
            view.LayoutParameters = param;

            CheckBox cbTrip = view.FindViewById<CheckBox>(Resource.Id.tripSelectCheckBox);
            // The tag carries both the checkbox and the holder, so OnClick can copy the checked
            // state into the holder.
            cbTrip.Tag = new Tag(){ Box = cbTrip, Trip = holder};
            cbTrip.SetOnClickListener(this);

            ImageView ivCategory = view.FindViewById<ImageView>(Resource.Id.tripCategoryImage);
            Helpers.BeginDownloadingImageAsync(Helpers.IsDarkMode() ? _category.InvertedIconUrl : _category.IconUrl, ivCategory, true);

            LinearLayout llTripInfo = view.FindViewById<LinearLayout>(Resource.Id.tripInfoLayout);
                llTripInfo.LayoutParameters.Width = _tripViewWidth;

            TextView tvDistance = view.FindViewById<TextView>(Resource.Id.tripDistanceText);
            tvDistance.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Bold);
            tvDistance.Text = string.Format("{0} {1}", trip.Distance.ToString(),
                trip.DistanceUnit == CarSpecificationVerification.DistanceUnitType.MILES
                    ? StringResourceAccessor.GetString("MILES")
                    : StringResourceAccessor.GetString("KM"));


            TextView tvTripDate = view.FindViewById<TextView>(Resource.Id.tripDateText);
            tvTripDate.SetTextSize(Android.Util.ComplexUnitType.Sp, 8);
            // An accent colour that cannot be parsed is ignored, and the date keeps the layout's
            // colour.
            if (_organization != null && _organization.AccentColor != null)
            {
                try
                {
                    tvTripDate.SetTextColor(Android.Graphics.Color.ParseColor(_organization.AccentColor));
                }
                catch { }
            }
            tvTripDate.Text = Helpers.FormatDateTime(trip.StartDate.Value, CoreFacade.Instance.Person.Preferences);

			TextView tvTripDisplay = view.FindViewById<TextView>(Resource.Id.tripDisplayText);
            tvTripDisplay.Text = string.Format("{0} - {1}", trip.StartAddress, trip.EndAddress);
            tvTripDisplay.SetTextSize(Android.Util.ComplexUnitType.Sp, 10);

            ImageView ivMiniMap = view.FindViewById<ImageView>(Resource.Id.tripMapImage);
            ivMiniMap.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.minimap_invert : Resource.Drawable.minimap, 0, 0));
            // This tag has a holder but no checkbox, so OnClick's checkbox branch skips it. The
            // Id, set to the drawable resource id, is what marks the view as a minimap.
            ivMiniMap.Tag = new Tag() { Trip = holder };
            ivMiniMap.Id = Helpers.IsDarkMode() ? Resource.Drawable.minimap_invert : Resource.Drawable.minimap;
            ivMiniMap.SetOnClickListener(this);

            return view;
        }
    

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
		    _menu = menu;
			new MenuInflater (this).Inflate(Resource.Menu.menu_mileage, menu);

            menu.FindItem(Resource.Id.action_done).SetTitle(StringResourceAccessor.GetString("DONE"));
			return base.OnCreateOptionsMenu (menu);
		}

		/// <summary>
		/// Extends Java.Lang.Object because View.Tag only holds Java objects.
		/// </summary>
		public class Tag : Java.Lang.Object{
            public CheckBox Box{get; set;}
            public TripHolder Trip{ get; set; }
        }

		/// <summary>
		/// Keeps the selection state of one trip apart from its views.
		/// </summary>
		public class TripHolder {
            public FleetManagementTrip Trip { get; set; }
            public bool Selected { get; set; }
        }

	    protected ImageView ivMap;
		/// <summary>
		/// Handles three kinds of tap: a checkbox, a minimap icon, or the overlay image itself.
		/// </summary>
		public async void OnClick(View v){
			Tag tag = v.Tag as Tag;
			if (tag != null && tag.Trip != null && tag.Box != null)
			{
				tag.Trip.Selected = tag.Box.Checked;
			}
            else if(v.Id == Resource.Drawable.minimap || v.Id == Resource.Drawable.minimap_invert)
            {
                // The overlay uses this same listener. With no Tag and no minimap Id, its taps
                // fall to the last branch, which removes it.
                ImageView map = new ImageView(this);
			    map.SetOnClickListener(this);
                Helpers.BeginDownloadingImageAsync(await CoreFacade.Instance.GetFleetManagementTripOverviewURL(_categoryId, tag.Trip.Trip.TripId), map);

				// Only one overlay exists at a time: the previous one is taken off the decor view
				// before the new one is added.
				if (ivMap != null)
				{
					((ViewGroup)this.Window.DecorView).RemoveView(ivMap);
				}
				ivMap = map;
				((ViewGroup)this.Window.DecorView).AddView(ivMap);
            }
			else if (ivMap != null) {
				((ViewGroup)this.Window.DecorView).RemoveView(ivMap);
			    ivMap = null;
            }
		}
	}
}

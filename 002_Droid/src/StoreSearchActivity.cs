/*
 * Lets the user search for stores by name and location, pick one, or create one from the typed
 * name, and returns the choice to the caller or opens a store overview screen. Location comes from
 * a Google Play Services client. The client connects in OnStart, OnConnected seeds coordinates
 * from the last known location, and StartPeriodicUpdates then feeds OnLocationChanged while the
 * location permission is held. DoSearch asks CoreFacade to find stores, and the results arrive
 * later through the Synchronized event, which HandleStoresUpdated turns into list rows via
 * BuildList. The _searching flag links these steps: DoSearch sets it, and BuildList or a failed
 * search clears it. Scrolling near the end of the list loads more stores and appends them to the
 * same row list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Location;
using Android.Locations;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Util;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	[Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]
	public class StoreSearchActivity : AppCompatActivity, Android.Gms.Location.ILocationListener, View.IOnClickListener, AbsListView.IOnScrollListener, AdapterView.IOnItemClickListener, GoogleApiClient.IConnectionCallbacks, GoogleApiClient.IOnConnectionFailedListener, TextView.IOnEditorActionListener
	{
		/// <summary>
		/// Row models for the list. The same list instance is handed to the adapter once, so later
		/// changes need only NotifyDataSetChanged to show.
		/// </summary>
		protected IList<ViewTag> _tags = new List<ViewTag>();
		protected LocationRequest _locRequest;
		/// <summary>
		/// Latitude and longitude both at 0 are treated by the submit handlers as no location
		/// established yet.
		/// </summary>
		protected double _longitude;
		protected double _latitude;
		protected ListView _listView;
		protected SearchView _searchQueryView;
		protected SearchView _searchLocationView;
		protected bool _defaultSearchOnLocation = true;
		protected SelectStoresAdapter _adapter;
		protected IList<Store> _stores = new List<Store>();
		/// <summary>
		/// Stores created here in standalone mode, each given a temporary Guid id so GetNewStore
		/// can recognise them when the overview screen returns.
		/// </summary>
		protected IList<Store> _new_stores = new List<Store>();
		protected TextView _statusText;

		/// <summary>
		/// Previous scroll state, compared in OnScrollStateChanged to detect a touch or fling
		/// coming to rest.
		/// </summary>
		protected ScrollState _scrollState;
		protected int _latestScrollVisibleItem;
		protected int _latestScrollVisibleItemCount;
		protected int _latestScrollTotalItemCount;
		/// <summary>
		/// Set while a load-more request runs, so a second scroll stop cannot start an overlapping
		/// load.
		/// </summary>
		protected bool _loading_new_stores = false;
		protected int _searchCount = 0;

		protected bool _inStandaloneMode;
		protected bool _enable_edit_tags;

		protected IList<Country> _countries;
		protected Application _app;

		protected GoogleApiClient _client;
		/// <summary>
		/// Keeps the location-settings prompt in OnConnected to one time per activity instance,
		/// even though the client reconnects on every OnStart.
		/// </summary>
		protected bool _askedAboutLocationServices = false;
		/// <summary>
		/// True while coordinates come from GetLastLocation rather than a live update; DoSearch
		/// then warns the user with a toast.
		/// </summary>
		protected bool _usingLastKnownLocation = false;

		public const int MILLISECONDS_PER_SECOND = 1000;
		public const int UPDATE_INTERVAL_IN_SECONDS = 5;
		public const int FAST_CEILING_IN_SECONDS = 1;

		/// <summary>
		/// 1000 * 5 = 5000 ms between regular location updates.
		/// </summary>
		public const long UPDATE_INTERVAL_IN_MILLISECONDS =
		   MILLISECONDS_PER_SECOND * UPDATE_INTERVAL_IN_SECONDS;

		/// <summary>
		/// 1000 * 1 = 1000 ms, the fastest rate at which updates are accepted.
		/// </summary>
		public const long FAST_INTERVAL_CEILING_IN_MILLISECONDS =
			MILLISECONDS_PER_SECOND * FAST_CEILING_IN_SECONDS;
		public const int TOAST_GRAVITY_TOP_Y = 60;
		/// <summary>
		/// Set by DoSearch and cleared by BuildList or a failed search. It keeps a second search
		/// from starting and gates HandleStoresUpdated.
		/// </summary>
		protected bool _searching = false;

		protected SynchronizedHelper _syncHelper;

		protected string[] _myPermissions = new string[]{
			Android.Manifest.Permission.AccessFineLocation,
		};

		/// <summary>
		/// Preference key recording that the location permission was denied without a rationale to
		/// show, so the request is not repeated on later launches.
		/// </summary>
		protected const string PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_SSA = "PrefKeyAskedForPermissionDeniedSSA";
		protected bool _hasAllRequiredPermissions;
		protected bool _askedForPermissionsDenied;
		protected override void OnCreate(Android.OS.Bundle bundle)
		{
			base.OnCreate(bundle);

			_app = ApplicationContext as Application;
			Helpers.CreateGAScreenView(_app.GATracker, "StoreSearch");

			SupportActionBar.Title = StringResourceAccessor.GetString("SEARCH_OR_CREATE_STORE");
			SetContentView(Resource.Layout.store_search);
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			_inStandaloneMode = Intent.GetBooleanExtra("param_store_standalone", false);
			_enable_edit_tags = Intent.GetBooleanExtra("param_enable_editing_tags", false);
			_listView = FindViewById(Android.Resource.Id.List) as ListView;
			_listView.OnItemClickListener = this;
			_listView.SetBackgroundColor(Android.Graphics.Color.White);
			_listView.SetOnScrollListener(this);

			_searchQueryView = FindViewById<SearchView>(Resource.Id.searchView);
			_searchQueryView.QueryTextSubmit += HandleQueryTextSubmitQuery;
			_searchQueryView.Close += HandleCloseQuery;
			_searchQueryView.Click += HandleClickQuery;
			_searchQueryView.Iconified = false;
			_searchQueryView.SetQueryHint(StringResourceAccessor.GetString("SEARCH"));

			_searchLocationView = FindViewById<SearchView>(Resource.Id.searchLocationView);
			_searchLocationView.Click += HandleClickLocation;
			_searchLocationView.SetQueryHint(GetQueryLocationHint());
			_searchLocationView.Close += HandleCloseLocation;
			_searchLocationView.QueryTextSubmit += HandleQueryTextSubmitLocation;
			_searchLocationView.Iconified = false;

			// Looks up the inner text field of the location SearchView by its framework id, so the
			// keyboard's search action on it reaches OnEditorAction.
			int id = _searchLocationView.Context.Resources.GetIdentifier("android:id/search_src_text", null, null);
			AutoCompleteTextView searchText = _searchLocationView.FindViewById<AutoCompleteTextView>(id);
			searchText.SetOnEditorActionListener(this);

			_countries = CoreFacade.Instance.GetCountries().OrderBy(c => c.Name).ToList();

			_statusText = FindViewById(Resource.Id.statusText) as TextView;
			_statusText.SetText("", TextView.BufferType.Normal);

			#region Setup and build querys.

			// If the client needs to be unique for each activity!
			_client = new GoogleApiClient.Builder(this, this, this)
				.AddApi(LocationServices.API)
				.Build();


			// Create the LocationRequest object
			_locRequest = LocationRequest.Create();
			// Use high accuracy
			_locRequest.SetInterval(UPDATE_INTERVAL_IN_MILLISECONDS);
			_locRequest.SetPriority(LocationRequest.PriorityHighAccuracy);
			_locRequest.SetFastestInterval(FAST_INTERVAL_CEILING_IN_MILLISECONDS);

			// Only on a fresh start is the caller's default query filled in. The second argument
			// evaluates to false here, so the query is not submitted. Restored instances get their
			// text from OnRestoreInstanceState instead.
			if (bundle == null)
			{
				String defaultQuery = Intent.GetStringExtra("param_query_default");
				_searchQueryView.SetQuery(defaultQuery, bundle != null);
			}
			#endregion

			// Sync results are routed through this helper: HandleSynchronized hands each
			// Synchronized event to it, and it calls the update or upload handler.
			_syncHelper = new SynchronizedHelper()
			{
				StoresUpdateHandler = HandleStoresUpdated,
				StoresUploadHandler = HandleStoresUploaded,
			};

			CoreFacade.Instance.Synchronized += HandleSynchronized;

			InitializePermissions();

			// A stored denial is cleared again if the system would still show a rationale for any
			// permission. That means the user has not chosen to stop being asked, so requesting is
			// allowed again.
			_askedForPermissionsDenied = ApplicationPreferencesFactory.Preferences(this).GetBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_SSA);
			if (_askedForPermissionsDenied)
			{
				for (var i = 0; i < _myPermissions.Length; i++)
				{
					if (ShouldShowRequestPermissionRationale(_myPermissions[i]))
					{
						_askedForPermissionsDenied = false;
						ApplicationPreferencesFactory.Preferences(this).
							PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_SSA, _askedForPermissionsDenied).Apply();
					}
				}
			}

			// The permission is requested with code 1 only when it is missing and not recorded as
			// permanently denied. The answer arrives in OnRequestPermissionsResult.
			if (!_hasAllRequiredPermissions && !_askedForPermissionsDenied)
			{
				RequestPermissions(_myPermissions, 1);
			}
		}

		private void InitializePermissions()
		{
			// Check if we have the location permission
			var locationPermission = ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation);

			// Also run from OnActivityResult when the user returns from the permissions screen, to
			// pick up a change made there.
			_hasAllRequiredPermissions = (locationPermission == Permission.Granted);
		}
		/// <summary>
		/// Decides from the user's answer whether to start location updates, explain and ask again,
		/// or record a permanent denial.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
		{
			var permissionsAccepted = true;

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

			for (var i = 0; i < grantResults.Length; i++)
			{
				if (permissions[i] == Android.Manifest.Permission.AccessFineLocation)
				{
					_hasAllRequiredPermissions = (grantResults[i] == Permission.Granted);
				}

				if (grantResults[i] == Permission.Denied)
				{
					permissionsAccepted = false;
				}
			}

			// Overrides the per-permission value set in the loop with the overall result, so any
			// denial leaves the flag false.
			_hasAllRequiredPermissions = permissionsAccepted;

			if (!permissionsAccepted)
			{
				for (var i = 0; i < permissions.Length; i++)
				{
					// Only the first denied permission that still allows a rationale gets the
					// explanation dialog. Choosing cancel or dismissing it asks again with the
					// same code, and the method returns without recording a denial.
					if (grantResults[i] == Permission.Denied && ShouldShowRequestPermissionRationale(permissions[i]))
					{
						new DialogHelper(this.SupportFragmentManager, this, null).
							AskForConfirmation(StringResourceAccessor.GetString("PERMISSIONS_REQUIRED"), StringResourceAccessor.GetString("PERMISSIONS_REQUIRED_TEXT_LOCATION"), StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("PREVIOUS"), result =>
						{
							if (result.Result == DialogHelper.DialogResult.CANCEL || result.Result == DialogHelper.DialogResult.DISMISS)
							{
								RequestPermissions(permissions, 1);
							}
						});
						return;
					}
				}

				//The user denied any of the permissions with the "don't ask again" option
				ApplicationPreferencesFactory.Preferences(this).
					PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_SSA, true).Apply();
				return;
			}

			// start tracking when permissions are okay
			StartPeriodicUpdates();
		}
		/// <summary>
		/// Exceptions thrown while handling a sync event are logged and swallowed, so a failing
		/// handler does not propagate out of the CoreFacade event.
		/// </summary>
		private void HandleSynchronized(object sender, EventArgs e)
		{
			try
			{
				_syncHelper.Delegate(sender, e);
			}
			catch (Exception ex)
			{
				Utilities.WriteLine("Exception: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Acts only while a search started by DoSearch is pending. With new results, _stores is
		/// replaced by the facade's list; with none, the existing list (cleared before the search)
		/// is rebuilt, which still clears _searching and updates the status text.
		/// </summary>
		private void HandleStoresUpdated(object sender, UpdateFinishedEventArgs args)
		{
			if (_searching)
			{
				if (args.NewCount > 0)
				{
					_stores = CoreFacade.Instance.Stores;
				}
				// The list and adapter are changed through this UI-thread helper because the event
				// may be raised elsewhere.
				Helpers.SafeRunOnUiThread(this, () =>
				{
					BuildList(_stores, false);
				});
			}
		}
		/// <summary>
		/// Reads back the two query strings written under the same keys in OnSaveInstanceState.
		/// </summary>
		protected override void OnRestoreInstanceState(Android.OS.Bundle savedInstanceState)
		{
			base.OnRestoreInstanceState(savedInstanceState);
			string locationQuery = savedInstanceState.GetString("QueryLocation");
			string query = savedInstanceState.GetString("Query");
			_searchLocationView.SetQuery(locationQuery, false);
			_searchQueryView.SetQuery(query, false);
		}

		protected override void OnDestroy()
		{
			_searchQueryView.Close -= HandleCloseQuery;
			_searchQueryView.Click -= HandleClickQuery;
			_searchLocationView.Click -= HandleClickLocation;
			_searchLocationView.Close -= HandleCloseLocation;
			_searchLocationView.QueryTextSubmit -= HandleQueryTextSubmitLocation;
			_searchQueryView.QueryTextSubmit -= HandleQueryTextSubmitQuery;

			// Unsubscribing stops the facade's event from reaching this destroyed activity, and
			// the helper is disposed after its last handler source is gone.
			CoreFacade.Instance.Synchronized -= HandleSynchronized;
			_syncHelper.Dispose();
			CoreFacade.Instance.SearchFinished(CoreFacade.SearchType.STORES);

			base.OnDestroy();
		}

		protected override void OnSaveInstanceState(Android.OS.Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			outState.PutString("Query", _searchQueryView.Query);
			outState.PutString("QueryLocation", _searchLocationView.Query);
		}
		/// <summary>
		/// Handles the keyboard search key in the location field. Unlike the submit handlers, it
		/// checks neither network nor location before clearing the list and searching. It returns
		/// false so the default editor handling still runs.
		/// </summary>
		public bool OnEditorAction(TextView v, [GeneratedEnum] Android.Views.InputMethods.ImeAction actionId, KeyEvent e)
		{
			if (actionId == Android.Views.InputMethods.ImeAction.Search)
			{
				_statusText.SetText(StringResourceAccessor.GetString("SEARCHING"), TextView.BufferType.Normal);
				_stores.Clear();
				_tags.Clear();
				if (_adapter != null)
					_adapter.NotifyDataSetChanged();
				DoSearch();
				Helpers.HideSoftKeyboard(this);
			}
			return false;
		}
		/// <summary>
		/// After an upload, the list is cleared and the search rerun. _searching is reset first so
		/// DoSearch's guard does not skip the new search if one was still marked as running.
		/// </summary>
		private void HandleStoresUploaded(object sender, UploadFinishedEventArgs e)
		{
			Helpers.SafeRunOnUiThread(this, () =>
			{
				_statusText.SetText(StringResourceAccessor.GetString("SEARCHING"), TextView.BufferType.Normal);
				_stores.Clear();
				_tags.Clear();
				if (_adapter != null)
					_adapter.NotifyDataSetChanged();
				_searching = false;
				DoSearch();
				Helpers.HideSoftKeyboard(this);
			});
		}
		protected string GetQueryLocationHint()
		{
			return StringResourceAccessor.GetString("LOCATION_NEAR");
		}

		/// <summary>
		/// Setting Iconified back to false keeps the field expanded when the user presses its close
		/// button.
		/// </summary>
		private void HandleCloseLocation(object sender, SearchView.CloseEventArgs e)
		{
			_searchLocationView.Iconified = false;
		}

		public void OnConnectionSuspended(int cause)
		{
			Utilities.WriteLine("Location connection was suspended {0}", cause);
		}

		/// <summary>
		/// Submitting a location first checks the network connection and whether any coordinates
		/// exist. In either failure case it shows a toast and redraws the current stores instead of
		/// searching.
		/// </summary>
		private void HandleQueryTextSubmitLocation(object sender, SearchView.QueryTextSubmitEventArgs e)
		{
			if (!Helpers.HasNetworkConnection(this))
			{
				var toastNetworkError = Toast.MakeText(this, string.Format(StringResourceAccessor.GetString("NETWORK_ERROR")), ToastLength.Long);
				toastNetworkError.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
				toastNetworkError.Show();
				BuildList(_stores, false);
				return;
			}
			if (this._latitude == 0 && this._longitude == 0)
			{
				var toastNoLocation = Toast.MakeText(this, StringResourceAccessor.GetString("LOCATION_NOT_ESTABLISHED"), ToastLength.Short);
				toastNoLocation.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
				toastNoLocation.Show();
				BuildList(_stores, false);
				return;
			}
			_statusText.SetText(StringResourceAccessor.GetString("SEARCHING"), TextView.BufferType.Normal);
			_stores.Clear();
			_tags.Clear();
			if (_adapter != null)
				_adapter.NotifyDataSetChanged();
			DoSearch();
			Helpers.HideSoftKeyboard(this);
		}

		/// <summary>
		/// Same checks and reset as the location submit. A name search also sends the coordinates,
		/// so it needs a location too.
		/// </summary>
		private void HandleQueryTextSubmitQuery(object sender, SearchView.QueryTextSubmitEventArgs e)
		{
			if (!Helpers.HasNetworkConnection(this))
			{
				var toastNetworkError = Toast.MakeText(this, string.Format(StringResourceAccessor.GetString("NETWORK_ERROR")), ToastLength.Long);
				toastNetworkError.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
				toastNetworkError.Show();
				BuildList(_stores, false);
				return;
			}
			if (this._latitude == 0 && this._longitude == 0)
			{
				var toastNoLocation = Toast.MakeText(this, StringResourceAccessor.GetString("LOCATION_NOT_ESTABLISHED"), ToastLength.Short);
				toastNoLocation.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
				toastNoLocation.Show();
				
				BuildList(_stores, false);
				return;
			}
			_statusText.SetText(StringResourceAccessor.GetString("SEARCHING"), TextView.BufferType.Normal);
			_stores.Clear();
			_tags.Clear();
			if (_adapter != null)
				_adapter.NotifyDataSetChanged();
			DoSearch();
			Helpers.HideSoftKeyboard(this);
		}

		private void HandleCloseQuery(object sender, SearchView.CloseEventArgs e)
		{
			_searchQueryView.Iconified = false;
		}

		private void HandleClickLocation(object sender, EventArgs e)
		{
			_searchLocationView.Iconified = false;
		}

		private void HandleClickQuery(object sender, EventArgs e)
		{
			_searchQueryView.Iconified = false;
			Utilities.WriteLine("HandleClickQuery click");
		}

		protected override void OnResume()
		{
			// Focus goes to the name field, and the keyboard is then hidden so it does not open on
			// its own.
			_searchQueryView.Focusable = true;
			_searchQueryView.RequestFocus();
			Helpers.HideSoftKeyboard(this);
            
			base.OnResume();
		}

		protected override void OnStart()
		{
			base.OnStart();
			// Connecting triggers OnConnected on success or OnConnectionFailed otherwise; without
			// Play Services, no location is obtained.
			if (GooglePlayServicesHelper.GooglePlayServicesAvailable(this))
			{
				_client.Connect();
			}
		}

		protected override void OnStop()
		{
			// StopPeriodicUpdates also disconnects the client, and OnStart connects it again,
			// which runs OnConnected and restarts updates.
			if (_client.IsConnected)
			{
				StopPeriodicUpdates();
			}
			base.OnStop();
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			switch (requestCode)
			{
				// Result from StoreOverviewActivity, started with code 3. A store created here is
				// returned with its temporary id cleared; otherwise the adapter's selected store
				// id is returned, or the result is canceled. The activity then finishes.
				case 3:    // change location
					if (data != null && resultCode == Result.Ok)
					{
						StoreParcelable storeParcelable = data.GetParcelableExtra("param_store_parcelable") as StoreParcelable;
						Intent intent = new Intent();
						Store newStore = GetNewStore(storeParcelable.Store.Id);
						if (newStore != null)
						{
							storeParcelable.Store.Id = null; // reset new store id
							intent.PutExtra("param_store_parcelable", new StoreParcelable(storeParcelable.Store));
							SetResult(Result.Ok, intent);
						}
						else if (_adapter.SelectedStore != null && _adapter.SelectedStore.Length > 0)
						{
							intent.PutExtra("param_selected_store", this._adapter.SelectedStore);
							SetResult(Result.Ok, intent);
						}
						else
						{
							SetResult(Result.Canceled);
						}
						Finish();
					}
					break;
				// Return from the location settings screen opened by OnConnected; a toast repeats
				// the warning if both GPS and network providers are still off.
				case 21:    // Location sharing
					LocationManager locationManager = (LocationManager)GetSystemService(Context.LocationService);
					if (!locationManager.IsProviderEnabled("gps") && !locationManager.IsProviderEnabled("network"))
					{
						var toastLocationDisabled = Toast.MakeText(this, StringResourceAccessor.GetString("LOCATION_SERVICES_NOT_ENABLED"), ToastLength.Long);
						toastLocationDisabled.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
						toastLocationDisabled.Show();
					}
					break;
				case 35:	// Android app permissions managing
					InitializePermissions();
					break;
				// Code passed to StartResolutionForResult in OnConnectionFailed; once Play
				// Services is resolved, updates are started.
				case 9000:
					if (resultCode == Result.Ok)
					{
						StartPeriodicUpdates();
					}
					break;
			}
		}

		/// <summary>
		/// Seeds coordinates from the fused provider's last fix so a search can run before the
		/// first live update. It then either sends the user to the location settings (once) or
		/// starts periodic updates.
		/// </summary>
		public void OnConnected(Android.OS.Bundle connectionHint)
		{
			// Get the neworkprovider and check if we can use said provider to get the last known location
			LocationManager lm = (LocationManager) GetSystemService(Context.LocationService);
			bool isNetworkProviderEnabled = lm.IsProviderEnabled(LocationManager.NetworkProvider);
			bool isGpsProviderEnabled = lm.IsProviderEnabled(LocationManager.GpsProvider);
			Android.Locations.Location lastKnownLocation = LocationServices.FusedLocationApi.GetLastLocation(_client);
			if (lastKnownLocation != null)
			{
				_longitude = lastKnownLocation.Longitude;
				_latitude = lastKnownLocation.Latitude;
				_usingLastKnownLocation = true;
			}
			if (!_askedAboutLocationServices && !isGpsProviderEnabled && !isNetworkProviderEnabled)
			{
				_askedAboutLocationServices = true;
				var toastLocationDisabled = Toast.MakeText(this, StringResourceAccessor.GetString("LOCATION_SERVICES_NOT_ENABLED"), ToastLength.Long);
				toastLocationDisabled.SetGravity(GravityFlags.Top, 0, TOAST_GRAVITY_TOP_Y);
				toastLocationDisabled.Show();
				// Updates are not started on this path; OnActivityResult code 21 only warns if the
				// providers stay off.
				StartActivityForResult(new Intent(Android.Provider.Settings.ActionLocationSourceSettings), 21);
				return;
			}
			StartPeriodicUpdates();
		}

		public void OnDisconnected()
		{
			Utilities.WriteLine("Disconnected from the Google Play Services");
 		}

		/// <summary>
		/// A resolvable failure opens the system resolution flow, whose result comes back as
		/// request code 9000. Otherwise an error dialog is shown.
		/// </summary>
		public void OnConnectionFailed(ConnectionResult result)
		{
			if (result.HasResolution)
			{
				try
				{
					result.StartResolutionForResult(this, 9000);
				}
				catch (IntentSender.SendIntentException e)
				{
					Utilities.WriteLine("Google Play Service connect error: {0}", e.Message);
				}
			}
			else
			{
				GooglePlayServicesHelper.ShowErrorDialog(result.ErrorCode, this);
			}
		}

		/// <summary>
		/// Every live fix clears the last-known flag, so later searches drop the "last known
		/// location" toast.
		/// </summary>
		public void OnLocationChanged(Android.Locations.Location location)
		{
			this._usingLastKnownLocation = false;
			if (this._longitude != location.Longitude || this._latitude != location.Latitude)
			{
				this._longitude = location.Longitude;
				this._latitude = location.Latitude;
			}
			_searchLocationView.SetQueryHint(GetQueryLocationHint());
			Utilities.WriteLine("Long: {0} - Lat: {1}", location.Longitude, location.Latitude);
		}

		/// <summary>
		/// Without the location permission no updates are requested. OnRequestPermissionsResult
		/// calls this again once the permission is granted.
		/// </summary>
		public void StartPeriodicUpdates()
		{
			if (_hasAllRequiredPermissions)
			{
				LocationServices.FusedLocationApi.RequestLocationUpdates(_client, _locRequest, this);
			}
		}

		public void StopPeriodicUpdates()
		{
			LocationServices.FusedLocationApi.RemoveLocationUpdates(_client, this);
			_client.Disconnect();
		}

		
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The action bar's up button behaves the same as back.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				base.OnBackPressed();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		public override void OnBackPressed()
		{
			base.OnBackPressed();
		}

		#region IOnClick

		/// <summary>
		/// Click handler for rows that set this activity as their listener. Selecting a store opens
		/// its overview with request code 3. Creating a store builds one from the typed text with
		/// the device locale's country.
		/// </summary>
		public void OnClick(View v)
		{
			ViewTag tag = (ViewTag)v.Tag;
			if (tag.Type == ViewTag.TagType.SELECT_STORE_VIEW)
			{
				Intent intent = new Intent(this, typeof(StoreOverviewActivity));
				Store store = GetStore (tag.StoreId);

				intent.PutExtra("param_enable_store_edit", true);
				intent.PutExtra("param_store_parcelable", new StoreParcelable(store));
				// Only a store that already has a positive Identifier is marked to be saved when
				// edited in the overview.
				intent.PutExtra("param_do_save_store_edit", store.Identifier > 0);
				intent.PutExtra("param_enable_editing_tags", this._enable_edit_tags);

				StartActivityForResult(intent, 3);
			}
			else if (tag.Type == ViewTag.TagType.CREATE_STORE)
			{
				Intent intent = new Intent();

				Store store = new Store();
				store.Name = tag.StringValue;
				store.IsCustomerCreated = true;
				store.IsChanged = true;
				store.Status = StatusType.NONE;
				store.Address = new Address2();
				store.Address.Country = GetDefaultCountry();
				store.Id = null;

				// In standalone mode the new store gets a temporary Guid id and is kept in
				// _new_stores, so OnActivityResult can match it when the overview returns.
				// Otherwise it goes straight back to the caller.
				if (this._inStandaloneMode)
				{
					intent = new Intent(this, typeof(StoreOverviewActivity));
					store.Id = System.Guid.NewGuid().ToString();
					this._new_stores.Add(store);

					intent.PutExtra("param_do_save_store_edit", true);
					intent.PutExtra("param_enable_editing_tags", this._enable_edit_tags);
					intent.PutExtra("param_store_parcelable", new StoreParcelable(store));
					intent.PutExtra("param_enable_store_edit", true);
					intent.PutExtra("param_readonly", false);

					StartActivityForResult(intent, 3);
				}
				else
				{
					intent.PutExtra("param_store_parcelable", new StoreParcelable(store));
					SetResult(Result.Ok, intent);
					Finish();
				}
			}
		}
		#endregion

		#region IOnScroll
		/// <summary>
		/// Only remembers the latest positions; the load decision waits until scrolling stops in
		/// OnScrollStateChanged.
		/// </summary>
		public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
		{
			this._latestScrollVisibleItem = firstVisibleItem;
			this._latestScrollVisibleItemCount = visibleItemCount;
			this._latestScrollTotalItemCount = totalItemCount;
		}

		public async void OnScrollStateChanged(AbsListView view, ScrollState scrollState)
		{
			// More stores are loaded only on the change from touch scrolling or a fling to idle,
			// not on every scroll callback.
			if (this._scrollState == ScrollState.TouchScroll || this._scrollState == ScrollState.Fling)
			{
				if (scrollState == ScrollState.Idle)
				{
					await DoScroll(view, this._latestScrollVisibleItem, this._latestScrollVisibleItemCount, this._latestScrollTotalItemCount);
				}
			}
			this._scrollState = scrollState;
		}

		/// <summary>
		/// Loads another page of stores when the user stops near the end of the list and returns
		/// how many were added. It returns 0 when there is nothing to extend, a load is running, no
		/// rows are visible, or the load fails.
		/// </summary>
		private async Task<int> DoScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
		{
			var tcs = new TaskCompletionSource<int>();
			if (this._stores == null || this._stores.Count == 0 || this._loading_new_stores || visibleItemCount == 0)
			{
				tcs.SetResult(0);
				return await tcs.Task;
			}

			if (view.Id == Android.Resource.Id.List)
			{
				// Position just past the last visible row. For instance, with 40 stores and a
				// fetch count of 10, rows 28 to 32 visible give 33 > 30, so more are fetched.
				int loc = firstVisibleItem + visibleItemCount;
				this._loading_new_stores = true;
				try
				{
				if (loc > this._stores.Count - Utilities.StoreFetchMoreCount) // we need new stores!
				{
					List<Store> newstores = await CoreFacade.Instance.LoadMoreStores(Utilities.StoreFetchMoreCount);
					if (newstores != null)
					{
						foreach (var store in newstores)
						{
							this._stores.Add(store);
						}
						// Appending skips the clear and the create rows, so the new stores are
						// added after the existing rows.
						BuildList (newstores, true);
					}
					tcs.SetResult(newstores != null ? newstores.Count : 0);
				}
				}
				catch (Exception ex)
				{
					Utilities.WriteLine("Load more stores exception: {0}", ex.Message);
				}
				finally
				{
					_loading_new_stores = false;
				}
			}
			// TrySetResult leaves an earlier SetResult in place and supplies 0 when no fetch
			// happened.
			tcs.TrySetResult(0);
			return await tcs.Task;
		}
		#endregion

		#region IOnItemClick
		/// <summary>
		/// In standalone mode, tapping a store opens its overview, passing the store through the
		/// application's StoreToChange rather than the intent. Otherwise it returns the choice to
		/// the caller and finishes. If no store is found, no result is set.
		/// </summary>
		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
			if (_inStandaloneMode)
			{
				if (((ViewTag)view.Tag).Type == ViewTag.TagType.SELECT_STORE_VIEW)
				{
					Intent intent = new Intent(this, typeof(StoreOverviewActivity));
					Store store = GetStore(((ViewTag)view.Tag).StoreId);
					if (store != null)
					{

						intent.PutExtra("param_enable_store_edit", true);
						this._app.StoreToChange = store;
						intent.PutExtra("param_do_save_store_edit", true);
						intent.PutExtra("param_enable_editing_tags", this._enable_edit_tags);
						StartActivityForResult(intent, 3);
					}
				}

			}
			else
			{
				string storeId = ((ViewTag)view.Tag).StoreId;
				Intent intent = new Intent();
				// A store created here takes precedence: if the adapter's selection matches one,
				// it is returned with its temporary id cleared.
				Store newstore = GetNewStore(this._adapter.SelectedStore);
				if (newstore != null)
				{
					newstore.Id = null; // reset for new store
					intent.PutExtra("param_store_parcelable", new StoreParcelable(newstore)); // store is saved when passed back to activity
					SetResult(Result.Ok, intent);
				}
				else
				{
					if (storeId != null && storeId.Length > 0)
					{
						Store store = GetStore(storeId);
						if (store != null)
						{
							intent.PutExtra("param_store_parcelable", new StoreParcelable(store));
							SetResult(Result.Ok, intent);
						}
					}
				}
				Finish();
			}
		}
		#endregion

		protected Store GetStore(string id)
		{
			// Matches either id because BuildList stores the Foursquare id in a row's StoreId for
			// Foursquare stores and the regular id otherwise.
			return (this._stores as List<Store>).Find (s => s.Id == id || s.FoursquareId == id);
		}

		/// <summary>
		/// Starts a store search unless one is pending. Results are not returned here; they come
		/// through the Synchronized event to HandleStoresUpdated, which calls BuildList and clears
		/// _searching.
		/// </summary>
		protected async void DoSearch()
		{
			if (!_searching)
			{
				_searching = true;
				try
				{
					int count = _stores.Count;
					string query = _searchQueryView.Query.Trim(' ');
					Utilities.WriteLine("DoSearch stores: {0} - {1} - {2} - {3} - {4}", query, _longitude, _latitude, _searchLocationView.Query, this._stores.Count);
					if (this._usingLastKnownLocation)
					{
						Toast.MakeText(this, StringResourceAccessor.GetString("USING_LAST_KNOWN_LOCATION"), ToastLength.Long).Show();
					}
					await CoreFacade.Instance.FindStores(query, _longitude, _latitude, _searchLocationView.Query);
				}
				catch (Exception ex)
				{
					// On failure the flag is cleared here, because no sync event will call
					// BuildList; an empty rebuild then redraws the list and status.
					_searching = false;
					Utilities.WriteLine("Search exception: {0}", ex.Message);
					Toast.MakeText(this, String.Format(StringResourceAccessor.GetString("NETWORK_ERROR") + ": {0}", ex.Message), ToastLength.Long).Show();
					_statusText.SetText(string.Format("{0}/{1}", _stores.Count, CoreFacade.Instance.GetTotalStoreSearchCount()), TextView.BufferType.Normal);
					BuildList(new List<Store>(), false);
				}
			}
		}

		/// <summary>
		/// Turns stores into list rows. A non-append build starts over and, when the name field has
		/// text, puts a create-store row and a separator on top. An append only adds rows.
		/// </summary>
		protected void BuildList(IList<Store> stores, bool append)
		{
			// Maybe this whole method could use a slight rewrite, but works fine for now.
			if (!append)
			{
				this._tags.Clear();
			}
			if (!string.IsNullOrEmpty(_searchQueryView.Query) && !append)
			{
				this._tags.Add(new ViewTag()
				{
					Title = StringResourceAccessor.GetString("CREATE"),
					Type = ViewTag.TagType.CREATE_STORE,
					Listener = this,
					StringValue = _searchQueryView.Query,
					IconResource = Resource.Drawable.icon_tag,
				});

				this._tags.Add(new ViewTag()
				{
					Type = ViewTag.TagType.GRAY_SEPARATOR
				});
			}
			foreach (var store in stores)
			{
				string storeDistance = "";
				// Distances above 999 are shown in km by dividing by the constant's value 1000, so
				// 2500 shows as 2500 / 1000 km, its precision following the type of
				// CurrentDistance. Values from 1 to 999 show in m, and 0 or less shows no
				// distance.
				if (store.CurrentDistance > 999)
				{
					storeDistance = string.Format("{0} {1}", store.CurrentDistance / (int)MILLISECONDS_PER_SECOND, "km");
				}
				else if (store.CurrentDistance > 0)
				{
					storeDistance = string.Format("{0} {1}", store.CurrentDistance, "m");
				}

				this._tags.Add(new ViewTag()
				{
					Title = store.Name,
					StoreAddress = store.StoreLocation,
					ImageUrl = store.StoreLogoUrl,
					Type = ViewTag.TagType.SELECT_STORE_VIEW,
					StoreId = store.Type == StoreType.FOURSQUARE ? store.FoursquareId : store.Id,
					StoreIdentifier = store.Identifier,
					IsCustomerCreated = store.IsCustomerCreated,
					StoreDistance = storeDistance,
					StoreType = store.Type,
					Listener = this,
				});
			}
			// The adapter is created on the first build and then only notified, since it holds the
			// same _tags list.
			if(this._adapter == null)
            {
				_adapter = new SelectStoresAdapter(_tags, this, null, null, this._inStandaloneMode);
				_listView.Adapter = _adapter;
			}
            else
			{
				this._adapter.NotifyDataSetChanged();
			}

			// Ending the build ends the search, and the status shows the loaded count against the
			// facade's total, for example "20/57".
			_searching = false;
			_statusText.SetText(string.Format("{0}/{1}", _stores.Count, CoreFacade.Instance.GetTotalStoreSearchCount()), TextView.BufferType.Normal);
		}
		private Country GetDefaultCountry()
		{
			// Picks the country whose Iso2 code matches the device locale's country, or null when
			// none matches.
			return _countries.Where(c => c.Iso2 == Java.Util.Locale.Default.Country).FirstOrDefault();
		}
		/// <summary>
		/// Linear search over stores created here; returns null when no entry's Id equals storeid.
		/// </summary>
		protected Store GetNewStore(string storeid)
		{
			foreach (var store in _new_stores)
			{
				if (storeid == store.Id)
				{
					return store;
				}
			}
			return null;
		}
	}
}

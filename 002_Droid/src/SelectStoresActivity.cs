/*
 * Shows the user's stores as a scrolling list and either returns the chosen store to the calling
 * activity or, in standalone mode, opens a store for viewing and editing. OnCreate reads the
 * current store from the intent, fills the last-used and all-stores tag list through
 * PrepareLastUsedTags and hands that list to the adapter. OnResume starts a store sync, and the
 * shared CoreFacade events then refresh the lists. Reaching the end of the list pages in more
 * stores, first from the local database and then from the server. A long-press action mode lets
 * the user delete or tag customer-created stores. The adapter shares the tag list and the
 * selection and lock sets, so every change to them is followed by NotifyDataSetChanged.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using Android.Graphics;
using System.Linq;
using Android.Views.InputMethods;
using Android.Graphics.Drawables;
using Android.Text;
using System.Threading.Tasks;
using Java.Lang;
using Android.Locations;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Environment = System.Environment;
using ActionMode = Android.Views.ActionMode;

namespace com.torrolix.mobile.droid
{
    /// <summary>
    /// SensorPortrait keeps the screen in portrait, but either way up, as the device sensor
    /// reports.
    /// </summary>
    [global::Android.App.ActivityAttribute(Label="", Theme="@style/SparaKvittot.Theme7.Back", Icon="@drawable/icon", ScreenOrientation=Android.Content.PM.ScreenOrientation.SensorPortrait)]
    public class SelectStoresActivity : AppCompatActivity, View.IOnClickListener, AbsListView.IOnScrollListener, AbsListView.IMultiChoiceModeListener, ActionMode.ICallback, AdapterView.IOnItemClickListener
    {
        protected IMenu _menu;
        protected SelectStoresAdapter _adapter;
        /// <summary>
        /// The paged list of the user's stores. It starts with the first 10 from the local database
        /// and grows as DoScroll and HandleStoresUpdated append further pages.
        /// </summary>
        protected IList<Store> _all_stores;
        /// <summary>
        /// Stores created in this screen that have not been saved yet. Each one gets a temporary
        /// Guid Id so that GetNewStore can recognise it when a result comes back.
        /// </summary>
        protected IList<Store> _new_stores;
        /// <summary>
        /// Up to 10 most recently used stores, shown in the first section of the list.
        /// </summary>
        protected IEnumerable<Store> _last_used_stores;
        protected Store _current_store;
        protected ListView _listView;
        protected Application _app;
        /// <summary>
        /// Set while a page is being fetched from the server, so DoScroll starts no second fetch
        /// and HandleStoresUpdated knows to append rather than rebuild.
        /// </summary>
        protected bool _loading_new_stores;
        protected bool _inSearchMode;
        /// <summary>
        /// The previous scroll state. OnScrollStateChanged compares it with the new state to detect
        /// the end of a gesture.
        /// </summary>
        protected ScrollState _scrollState;
        /// <summary>
        /// The last values OnScroll received, cached because OnScrollStateChanged is not given
        /// them.
        /// </summary>
        protected int _latestScrollVisibleItem;
        protected int _latestScrollVisibleItemCount;
        protected int _latestScrollTotalItemCount;
        /// <summary>
        /// The total shown after the slash in the search-mode status text.
        /// </summary>
        protected int _searchCount;
        protected TextView _statusText;
        /// <summary>
        /// The row tags used while in search mode. Only PrepareAllTags fills this list, from
        /// _searched_stores.
        /// </summary>
        protected IList<ViewTag> _all_tags = new List<ViewTag>();
        /// <summary>
        /// The row tags used outside search mode. This is the list the adapter is built with: a
        /// header, the last-used stores, a second header, then every loaded store.
        /// </summary>
        protected IList<ViewTag> _last_used_tags = new List<ViewTag>();
        protected IList<Store> _searched_stores = new List<Store>();
        protected string _searchTerm = "";
        protected bool _inStandaloneMode;
        /// <summary>
        /// List positions checked in action mode. Its count becomes the action mode title.
        /// </summary>
        protected HashSet<int> _selectedRowsInActionMode = new HashSet<int>();
        /// <summary>
        /// Numeric store Identifiers of the checked rows. These are the stores that delete and tag
        /// act on.
        /// </summary>
        protected HashSet<int> _selectedStoresInActionMode = new HashSet<int>();
        protected ActionMode _actionMode;
        protected EditText _searchField;
        /// <summary>
        /// The string Id of the store shown as selected. It is restored on the adapter when action
        /// mode ends.
        /// </summary>
        protected string _selected_store;
        protected ProgressDialog _progressDlg;
        protected bool _enable_tags = true;
        protected IList<Country> _countries;
        /// <summary>
        /// The tag for a store passed in as a parcelable. PrepareLastUsedTags can place it right
        /// under the first header.
        /// </summary>
        protected ViewTag _current_sel_tag;
        /// <summary>
        /// Identifiers of stores that are currently uploading. The set is replaced on each upload
        /// start and cleared when updates or uploads finish.
        /// </summary>
        protected HashSet<int> _lockedStores = new HashSet<int>();
        /// <summary>
        /// Built in OnCreate with the stores-updated, stores-uploaded and countries-updated
        /// handlers. HandleSynchronized passes every sync event on to it.
        /// </summary>
        protected SynchronizedHelper _syncHelper;
        protected ImageView _outOfSyncImage;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			_app = ApplicationContext as Application;

            Helpers.CreateGAScreenView(_app.GATracker, "Stores");
            SupportActionBar.Title = StringResourceAccessor.GetString("STORES");
            SetContentView(Resource.Layout.activity_selectstore);
            _outOfSyncImage = FindViewById<ImageView>(Resource.Id.imageViewOutOfSync);

            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // Not cancelable, so the user waits while the first stores download. OnResume shows it
            // only when the local database holds no stores, and it is dismissed in
            // HandleStoresUpdated or OnPause.
            _progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDlg.SetMessage(StringResourceAccessor.GetString("UPDATING_STORES"));
            _progressDlg.Indeterminate = true;
            _progressDlg.SetCancelable(false);

            _listView = FindViewById(Android.Resource.Id.List) as ListView;
            _listView.OnItemClickListener = this;
            _listView.SetBackgroundColor(Color.White);
            _listView.SetOnScrollListener(this);

            // MultipleModal starts the contextual action mode on a long-press. That mode's
            // callbacks are the IMultiChoiceModeListener methods further down.
            _listView.ChoiceMode = ChoiceMode.MultipleModal;
            _listView.SetMultiChoiceModeListener(this);

            _statusText = FindViewById(Resource.Id.textView_status) as TextView;

            // This view acts as a button. Both a click and gaining focus open StoreSearchActivity,
            // and the editTextSearch field below it stays hidden.
            var btnSearch = FindViewById<TextView>(Resource.Id.editText_search);
            btnSearch.SetCompoundDrawablesWithIntrinsicBounds(Resource.Drawable.ic_search_blue, 0, 0, 0);
            
            btnSearch.Text = StringResourceAccessor.GetString("SEARCH_OR_CREATE_STORE");
            btnSearch.Click += HandleSearchClick;
            btnSearch.FocusChange += HandleFocusChange;
            _searchField = FindViewById(Resource.Id.editTextSearch) as EditText;
            _searchField.Visibility = ViewStates.Gone;

            _new_stores = new List<Store>();
            // The first page of stores is 10 rows, and later pages come from the local database or
            // the server as the user scrolls.
            _last_used_stores = CoreFacade.Instance.GetLastUsedStores(10);
            _all_stores = CoreFacade.Instance.GetStores(0, 10);

            _enable_tags = Intent.GetBooleanExtra("param_enable_editing_tags", true);
            _inStandaloneMode = Intent.GetBooleanExtra("param_store_standalone", false);

            // The same key is read once as an int and once as a string, so the caller can pass
            // either the numeric Identifier or the string Id. The int read falls back to -1 when
            // the extra is absent or is not an int.
            var currentStoreId = Intent.GetIntExtra("param_storeid", -1);
            var currentStoreId2 = Intent.GetStringExtra("param_storeid");
            if (currentStoreId > 0)
            {
                _current_store = CoreFacade.Instance.GetStore(currentStoreId);
                _selected_store = _current_store.Id;
            }
            else if (currentStoreId == -1 && !string.IsNullOrEmpty(currentStoreId2))
            {
                _current_store = CoreFacade.Instance.GetStore(currentStoreId2);
                _selected_store = currentStoreId2;
            }
            else
            {
                // With no usable id, the caller may pass a store that is not saved yet. It is
                // given a fresh Guid Id so that OnItemClick, the save action and OnActivityResult
                // can find it in _new_stores and return it with the Id cleared.
                var new_store = Intent.GetParcelableExtra("param_store_parcelable") as StoreParcelable;
                if (new_store != null && new_store.Store != null)
                {
                    _current_store = new_store.Store;
                    _current_store.Id = Guid.NewGuid().ToString();
                    _current_sel_tag = new ViewTag { Title = new_store.Store.Name, StoreAddress = new_store.Store.StoreLocation, ImageUrl = new_store.Store.StoreLogoUrl, Type = ViewTag.TagType.SELECT_STORE_VIEW, StoreId = new_store.Store.Id, StoreIdentifier = new_store.Store.Identifier,
                                        IsChanged = new_store.Store.IsChanged, IsCustomerCreated = new_store.Store.IsCustomerCreated, Listener = this };
                    _selected_store = _current_store.Id;
                    // The store is added to both lists: _all_stores makes it visible in the list,
                    // and _new_stores marks it as unsaved.
                    _all_stores.Add(new_store.Store);
                    _new_stores.Add(new_store.Store);
                }
            }

            bool addCurrentTag = false;
            // The tag list must be filled before the adapter is constructed, because the adapter
            // receives this same list instance.
            PrepareLastUsedTags(_current_sel_tag, ref addCurrentTag);
            // The adapter gets the selection and lock sets that this activity keeps changing. Each
            // change is therefore followed by NotifyDataSetChanged.
            _adapter = new SelectStoresAdapter(_last_used_tags, this, _selectedStoresInActionMode, _lockedStores, _inStandaloneMode);
            _adapter.SelectedStore = _selected_store;
            _syncHelper = new SynchronizedHelper { StoresUpdateHandler = HandleStoresUpdated, StoresUploadHandler = HandleStoresUploaded, CountriesUpdateHandler = HandleCountriesUpdated };

            // Both subscriptions are on the shared CoreFacade instance and must be removed in
            // OnDestroy. Otherwise that instance keeps calling handlers on a destroyed activity.
            CoreFacade.Instance.UploadStarted += HandleStartUploadStores;
            CoreFacade.Instance.Synchronized += HandleSynchronized;

            // Sorted by name once here, and again in HandleCountriesUpdated. GetDefaultCountry
            // searches this list.
            _countries = CoreFacade.Instance.GetCountries().OrderBy(c => c.Name).ToList();
        }

        void UpdateSyncImage()
        {
            // The icon is shown whenever at least one store has local changes not yet
            // synchronized. Invisible rather than Gone keeps the icon's layout space.
            if (CoreFacade.Instance.GetChangedStoresCount() > 0)
            {
                _outOfSyncImage.Visibility = ViewStates.Visible;
            }
            else
            {
                _outOfSyncImage.Visibility = ViewStates.Invisible;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            CoreFacade.Instance.UploadStarted -= this.HandleStartUploadStores;
            CoreFacade.Instance.Synchronized -= this.HandleSynchronized;
            _syncHelper.Dispose();
        }

        /// <summary>
        /// Sync events can arrive off the UI thread, so the icon update is posted to it. The event
        /// is then passed to the helper, which chooses among the three handlers given in OnCreate.
        /// </summary>
        void HandleSynchronized(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => { UpdateSyncImage(); });

            _syncHelper.Delegate(sender, e);
        }

        void HandleFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            // Losing focus also raises this event, so only gaining focus opens the search screen.
            // Its result is handled under REQUEST_SEARCH_STORE in OnActivityResult.
            if (!e.HasFocus)
                return;
            Utilities.WriteLine("HandleSearchClick was called");
            var intent = new Intent(this, typeof(StoreSearchActivity));
            intent.PutExtra("param_store_standalone", _inStandaloneMode);
            intent.PutExtra("param_enable_editing_tags", _enable_tags);
            StartActivityForResult(intent, Application.Constants.REQUEST_SEARCH_STORE);
        }

        void HandleSearchClick(object sender, EventArgs e)
        {
            Utilities.WriteLine("HandleSearchClick was called");
            var intent = new Intent(this, typeof(StoreSearchActivity));
            intent.PutExtra("param_store_standalone", _inStandaloneMode);
            intent.PutExtra("param_enable_editing_tags", _enable_tags);
            StartActivityForResult(intent, Application.Constants.REQUEST_SEARCH_STORE);
        }

        void HandleCountriesUpdated(object sender, EventArgs e)
        {
            _countries = CoreFacade.Instance.GetCountries().OrderBy(c => c.Name).ToList();
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            // In standalone mode a row tap opens the store for editing and saving in place. If
            // GetStore cannot find the row's store, nothing happens.
            if (_inStandaloneMode)
            {
                if (((ViewTag)view.Tag).Type == ViewTag.TagType.SELECT_STORE_VIEW)
                {
                    var storeIntent = new Intent(this, typeof(StoreOverviewActivity));
                    var currentStore = GetStore(((ViewTag)view.Tag).StoreId);
                    if (currentStore != null)
                    {
                        storeIntent.PutExtra("param_enable_store_edit", _enable_tags);
                        storeIntent.PutExtra("param_store_parcelable", new StoreParcelable(currentStore));
                        storeIntent.PutExtra("param_do_save_store_edit", true);
                        storeIntent.PutExtra("param_enable_editing_tags", _enable_tags);
                        StartActivityForResult(storeIntent, Application.Constants.REQUEST_NEW_STORE); // edit store selected
                    }
                }
            }
            else
            {
                // In picker mode a tap selects the store and ends the activity at once, with the
                // same three-way result as the save menu item.
                _selected_store = ((ViewTag)view.Tag).StoreId;
                _adapter.SelectedStore = _selected_store;
                var intent = new Intent();
                var newStore = GetNewStore(_adapter.SelectedStore);
                if (newStore != null)
                {
                    // A store created here is returned whole, with its temporary Guid Id cleared.
                    // An existing store is returned only by its Id string, and with no Id the
                    // result is Canceled.
                    newStore.Id = null;
                    intent.PutExtra("param_store_parcelable", new StoreParcelable(newStore));
                    SetResult(Android.App.Result.Ok, intent);
                }
                else if (_adapter.SelectedStore != null && _adapter.SelectedStore.Length > 0) 
                {
                    intent.PutExtra("param_selected_store", _adapter.SelectedStore);
                    SetResult(Android.App.Result.Ok, intent);
                }
                else
                {
                    SetResult(Android.App.Result.Canceled);
                }

                Finish();
            }
        }


        /// <summary>
        /// Rebuilds the search-mode rows. The first row is a Create entry that carries the current
        /// search term, which OnClick uses as the new store's name. Each searched store follows it.
        /// A store whose Identifier matches _current_store is reported back through
        /// current_sel_tag.
        /// </summary>
        void PrepareAllTags(ref ViewTag current_sel_tag)
        {
            _all_tags.Clear();
            _all_tags.Add(new ViewTag { Title = StringResourceAccessor.GetString("CREATE"), Type = ViewTag.TagType.HEADER3, Listener = this, StringValue = _searchTerm, IconResource = Resource.Drawable.icon_add });
            foreach (var store in _searched_stores)
            {
                var tag = new ViewTag { Title = store.Name, StoreType = store.Type, StoreAddress = store.StoreLocation, ImageUrl = store.StoreLogoUrl, Type = ViewTag.TagType.SELECT_STORE_VIEW, 
                                                    StoreId = store.Id, StoreIdentifier = store.Identifier, IsCustomerCreated = store.IsCustomerCreated, Listener = this };
                if (_current_store != null && _current_store.Identifier == store.Identifier) // mark current selected store
                {
                    current_sel_tag = tag;
                }
                _all_tags.Add(tag);
            }
            UpdateSyncImage();
            // The status reads as shown results over _searchCount, for example 12/40.
            _statusText.SetText(string.Format("{0}/{1}", _searched_stores.Count, _searchCount), TextView.BufferType.Normal);
        }

        /// <summary>
        /// Rebuilds _last_used_tags as: header, last-used stores, header, all loaded stores. The
        /// current tag is prepended only when the _current_sel_tag field is set and the passed
        /// tag's StoreId was not already among the last-used stores. When null is passed, that
        /// check never matches, so a set field is always prepended. The method only ever sets
        /// add_current_tag to false.
        /// </summary>
        void PrepareLastUsedTags(ViewTag current_sel_tag, ref bool add_current_tag, bool update_outof_sync_image = true)
        {
            bool preppendCurrentTagInLastUsed = true;
            if (_current_sel_tag == null) // initial condition when no store has been selected
            {
                preppendCurrentTagInLastUsed = false;
            }

            _last_used_tags.Clear();
            _last_used_tags.Add(new ViewTag { Title = StringResourceAccessor.GetString("LAST_USED_STORES"), Type = ViewTag.TagType.HEADER });
            // Example: with 3 last-used and 10 loaded stores the rows are header at 0, last-used
            // at 1–3, header at 4 and stores at 5–14. That is 15 rows, or 16 once the current tag
            // is inserted at index 1.
            foreach (var store in _last_used_stores)
            {
				if (current_sel_tag != null && store.Id == current_sel_tag.StoreId)
				{
					add_current_tag = false;
					preppendCurrentTagInLastUsed = false;
				}
                _last_used_tags.Add(new ViewTag { Title = store.Name, StoreType = store.Type, StoreAddress = store.StoreLocation, ImageUrl = store.StoreLogoUrl, Type = ViewTag.TagType.SELECT_STORE_VIEW, 
                  StoreId = store.Id, StoreIdentifier = store.Identifier, IsCustomerCreated = store.IsCustomerCreated, IsChanged = store.IsChanged, Uniqueid = store.Identifier, Listener = this });
            }
            _last_used_tags.Add(new ViewTag { Title = StringResourceAccessor.GetString("MY_STORES"), Type = ViewTag.TagType.HEADER });
            foreach (var store in _all_stores)
            {
                _last_used_tags.Add(new ViewTag { Title = store.Name, StoreType = store.Type, StoreAddress = store.StoreLocation, ImageUrl = store.StoreLogoUrl, Type = ViewTag.TagType.SELECT_STORE_VIEW, 
                  StoreId = store.Id, StoreIdentifier = store.Identifier, IsCustomerCreated = store.IsCustomerCreated, IsChanged = store.IsChanged, Uniqueid = store.Identifier, Listener = this});
            }

            if (preppendCurrentTagInLastUsed)
            {
                _last_used_tags.Insert(1, _current_sel_tag);
            }
            if (update_outof_sync_image)
                UpdateSyncImage();
            // The status reads loaded stores over the total. The total is the Person's StoreCount
            // when a Person is known, and otherwise the local database count.
            _statusText.SetText(string.Format("{0}/{1}", _all_stores.Count, 
                                              CoreFacade.Instance.Person == null ? CoreFacade.Instance.GetStoreCount() : CoreFacade.Instance.Person.StoreCount), TextView.BufferType.Normal);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Attached only once, because OnResume runs again after each child activity returns.
            if (_listView.Adapter == null) 
            {
                _listView.Adapter = _adapter;
            }

            if (CoreFacade.Instance.GetStoreCount() == 0)
            {
                _progressDlg.Show();
            }

            Helpers.HideSoftKeyboard(this);

            // Each resume asks for a store sync. Its completion comes back through
            // HandleSynchronized.
            CoreFacade.Instance.Sync(UpdateType.Stores, true);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // The blocking dialog is dismissed before the activity leaves the foreground, so it is
            // not left attached to a window that is going away.
            if (_progressDlg.IsShowing)
            {
                _progressDlg.Dismiss();
            }
        }
        void HandleStartUploadStores(object sender, EventArgs e)
        {
                // Only upload events for stores are handled. The lock set is replaced with the
                // affected identifiers, and the list is redrawn only when there are any.
                var args = e as UploadFinishedEventArgs;
            if (args != null)
            {
                if (args.UploadType == UploadType.Stores)
                {
                    _lockedStores.Clear();

                    foreach (var id in args.AffectedIdentifiers)
                    {
                        _lockedStores.Add(id);
                    }
                    if (args.AffectedIdentifiers.Count > 0) 
                    {
                        Helpers.SafeRunOnUiThread(this, () => 
                        {
                            _adapter.NotifyDataSetChanged();
                        });
                    }
                }
            }
        }

        void HandleStoresUpdated(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                // This branch serves a page that DoScroll requested from the server. The next page
                // is read from the local database, starting at the count already loaded, and rows
                // are appended directly without rebuilding the list, then the flag is reset.
                if (_loading_new_stores)
                {
                    var stores = CoreFacade.Instance.GetStores(_all_stores.Count, Utilities.StoreFetchMoreCount);
                    foreach (var store in stores)
                    {
                        _all_stores.Add(store);
                        _last_used_tags.Add(new ViewTag { Title = store.Name, StoreType = store.Type, StoreAddress = store.StoreLocation, ImageUrl = store.StoreLogoUrl, Type = ViewTag.TagType.SELECT_STORE_VIEW, StoreId = store.Id, StoreIdentifier = store.Identifier, IsCustomerCreated = store.IsCustomerCreated, Listener = this });
                        _adapter.NotifyDataSetChanged();
                    }
                    UpdateSyncImage();
                    _statusText.SetText(string.Format("{0}/{1}", _all_stores.Count, 
                                                      CoreFacade.Instance.Person == null ? CoreFacade.Instance.GetStoreCount() : CoreFacade.Instance.Person.StoreCount), TextView.BufferType.Normal);
                    _loading_new_stores = false;
                }
                else
                {
                    // After a normal store update, the countries are synced next and every upload
                    // lock is released.
                    CoreFacade.Instance.Sync(UpdateType.Countries, true);

                    var args = (UpdateFinishedEventArgs)e;
                    _lockedStores.Clear();
                    ViewTag current_tag = new ViewTag();
                    if (_inSearchMode)
                    {
                        PrepareAllTags(ref current_tag);
                    }
                    else if (args.NewCount > 0 && 
				             CoreFacade.Instance.GetStoreCount() != _all_stores.Count) // user is not in search mode and we have fetched more stores
                    {
                        _last_used_stores = CoreFacade.Instance.GetLastUsedStores(10);
                        Utilities.WriteLine("Last used stores are: {0}", (_last_used_stores != null ? _last_used_stores.Count() : 0));
                        _all_stores = CoreFacade.Instance.GetStores(0, 10);
                        // A store with Identifier 0 exists only locally. It is appended again so
                        // that it stays visible after the reset.
                        if (_current_store != null && _current_store.Identifier == 0) // "offline" store, requested before adding it, we need to add it to all_stores
                        {
                            _all_stores.Add(_current_store);
                        }
                        bool curr_tag = false;
                        PrepareLastUsedTags(_current_sel_tag, ref curr_tag);
                    }
                    if (_progressDlg.IsShowing)
                    {
                        _progressDlg.Dismiss();
                    }
                    UpdateSyncImage();
                    _statusText.SetText(string.Format("{0}/{1}", _all_stores.Count, 
                                                      CoreFacade.Instance.Person == null ? CoreFacade.Instance.GetStoreCount() : CoreFacade.Instance.Person.StoreCount), TextView.BufferType.Normal);
                }

                _adapter.NotifyDataSetChanged();
            });

        }

        /// <summary>
        /// After an upload the list is reloaded from CoreFacade.Stores instead of one page, and the
        /// rebuilt tag list is handed back to the adapter.
        /// </summary>
        void HandleStoresUploaded(object sender, EventArgs e)
        {
            Helpers.SafeRunOnUiThread(this, () => 
            {
                bool add_curr_tag = false;
                _last_used_stores = CoreFacade.Instance.GetLastUsedStores(10);
                _all_stores = CoreFacade.Instance.Stores;
                _lockedStores.Clear();
                PrepareLastUsedTags(_current_sel_tag, ref add_curr_tag);
                _adapter.Tags = _last_used_tags;
                _adapter.NotifyDataSetChanged();
            });
        }

        #region Overflow menu control

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            return base.OnCreateOptionsMenu(menu);
        }
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Builds the same result as a row tap in picker mode. In standalone mode the
                // result is set but the activity stays open.
                case Resource.Id.action_save:
                {
                    var intent = new Intent();
                    var newStore = GetNewStore(_adapter.SelectedStore);
                    if (newStore != null)
                    {
                        newStore.Id = null;
                        intent.PutExtra("param_store_parcelable", new StoreParcelable(newStore));
                        SetResult(Android.App.Result.Ok, intent);
                    }
                    else if (_adapter.SelectedStore != null && _adapter.SelectedStore.Length > 0) 
					{
						intent.PutExtra("param_selected_store", _adapter.SelectedStore);
						SetResult(Android.App.Result.Ok, intent);
					}
					else
					{
                        SetResult(Android.App.Result.Canceled);
					}
                    if (!_inStandaloneMode)
                    {
                        Finish();
                    }
                    // Breaking here, rather than returning, lets the base class handle the item as
                    // well.
                    break;
                }
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

		public override void OnBackPressed()
		{
			base.OnBackPressed();
		}

		#endregion

        /// <summary>
        /// Matches on the string Id, so it finds only stores that were created or passed in on this
        /// screen with a temporary Guid Id.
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

        

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            // Returning from StoreOverviewActivity: OK with data means the shown store was
            // accepted. It is passed on to this activity's caller, and this activity then
            // finishes.
            if (requestCode == Application.Constants.REQUEST_NEW_STORE)
            {
                if (data != null && resultCode == Android.App.Result.Ok)
                {
                    var store = data.GetParcelableExtra("param_store_parcelable") as StoreParcelable;
                    var intent = new Intent();
                    // A store that is still in _new_stores goes back whole, with the temporary Id
                    // cleared. Otherwise only the selected Id is returned.
                    if (GetNewStore(store.Store.Id) != null)
                    {
                        store.Store.Id = null;
                        intent.PutExtra("param_store_parcelable", new StoreParcelable(store.Store));
                        SetResult(Android.App.Result.Ok, intent);
                    }
                    else if (_adapter.SelectedStore != null && _adapter.SelectedStore.Length > 0) 
                    {
                        intent.PutExtra("param_selected_store", _adapter.SelectedStore);
                        SetResult(Android.App.Result.Ok, intent);
                    }
                    else
                    {
                        SetResult(Android.App.Result.Canceled);
                    }
                    Finish();
                }
                else if(resultCode == (Android.App.Result)2) // refresh 
                {
                    // A store with a server Identifier is reloaded by that number, and only the
                    // first match is replaced.
                    if (_current_store != null && _current_store.Identifier > 0)
                    {
                        _current_store = CoreFacade.Instance.GetStore(_current_store.Identifier);
                        for (int i = 0; i < _all_stores.Count; i++)
                        {
                            if (_all_stores[i].Identifier == _current_store.Identifier)
                            {
                                _all_stores[i] = _current_store;
                                break;
                            }
                        }
                    }
                    else if(data != null)
                    {
                        // Otherwise the overview sends back the string Id. Every matching entry is
                        // replaced, and the rows are rebuilt without refreshing the sync icon.
                        var storeid = data.GetStringExtra("param_storeid");
                        if (!string.IsNullOrEmpty(storeid))
                        {
                            var store = CoreFacade.Instance.GetStore(storeid);
                            if (store != null)
                            {
                                for (int i = 0; i < _all_stores.Count; i++)
                                {
                                    if (_all_stores[i].Id == storeid)
                                    {
                                        _all_stores[i] = store;
                                    }
                                }
                                bool curr_add_tag = false;
                                PrepareLastUsedTags(null, ref curr_add_tag, false);
                            }
                        }
                    }
                }
                // In search mode, a non-refresh return puts the cursor at the end of the search
                // text. A refresh clears the search text and rebuilds the normal list.
                if (_inSearchMode && resultCode != (Android.App.Result)2)
                {
                    var edit_field = FindViewById(Resource.Id.editTextSearch) as EditText;
                    edit_field.SetSelection(edit_field.Text.Length);
                }
                else if(_inSearchMode)
                {
                    (FindViewById(Resource.Id.editTextSearch) as EditText).SetText("", TextView.BufferType.Normal);
                    bool add_curr_tag = false;
                    PrepareLastUsedTags(null, ref add_curr_tag);
                }
            }
            else if (resultCode == Android.App.Result.Ok && requestCode == Application.Constants.REQUEST_SEARCH_STORE)
            {
                // The search screen's chosen store is forwarded unchanged to this activity's
                // caller. With no store in the result, this activity stays open.
                var intent = new Intent();
                var store = data.GetParcelableExtra("param_store_parcelable") as StoreParcelable;
                if (store != null && store.Store != null)
                {
                    intent.PutExtra("param_store_parcelable", new StoreParcelable(store.Store));
                    SetResult(Android.App.Result.Ok, intent);
                    Finish();
                }
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        Store GetStore(string id)
        {
            // In search mode only the search results are searched. Otherwise the loaded stores are
            // searched first and then the last-used stores, so a last-used store outside the
            // loaded pages is still found.
            foreach (var store in _inSearchMode ? _searched_stores : _all_stores)
            {
                if (store.Id == id)
                {
                    return store;
                }
            }

			if (!_inSearchMode)
			{
                foreach (var store in _last_used_stores)
				{
					if (store.Id == id)
					{
						return store;
					}
				}
			}

            return null;
        }

        ViewTag GetViewTag(string id)
        {
            // Only the search-mode tags are searched, so the method returns null for rows of the
            // normal list.
            foreach (var tag in _all_tags)
            {
                if (tag.StoreId == id)
                {
                    return tag;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the editable fields onto the in-memory store and its row tag, then redraws the
        /// list without reloading anything.
        /// </summary>
        void UpdateStore(Store store)
        {
            var old_store = GetStore(store.Id);
            old_store.Name = store.Name;
            old_store.Vat = store.Vat;
			old_store.Address.Street1 = store.Address.Street1;
			old_store.Address.City = store.Address.City;
			old_store.Address.PostalCode = store.Address.PostalCode;
            old_store.Phone = store.Phone;
            old_store.StoreUrl = store.StoreUrl;
            var tag = GetViewTag(store.Id);
            tag.Title = store.Name;
			tag.StoreAddress = store.Address.City;
            _adapter.NotifyDataSetChanged();
        }

        public void OnClick(View v)
        {
            var tag = (ViewTag)v.Tag;
            // A store row opens its overview. Editing is allowed only for customer-created stores,
            // and saving from there is allowed only when the store has a server Identifier above
            // 0.
            if (tag.Type == ViewTag.TagType.SELECT_STORE_VIEW)
            {
                var storeIntent = new Intent(this, typeof(StoreOverviewActivity));
                var currentStore = GetStore(tag.StoreId);
                storeIntent.PutExtra("param_enable_store_edit", currentStore.IsCustomerCreated);
                storeIntent.PutExtra("param_store_parcelable", new StoreParcelable(currentStore));
                storeIntent.PutExtra("param_do_save_store_edit", currentStore.Identifier > 0);
                storeIntent.PutExtra("param_enable_editing_tags", _enable_tags);
                StartActivityForResult(storeIntent, Application.Constants.REQUEST_NEW_STORE); // edit store selected
            }
            else if (tag.Type == ViewTag.TagType.HEADER3)
            {
                var newStoreIntent = new Intent(this, typeof(StoreOverviewActivity));
               
                // The Create row makes a store named after the search term, with the country taken
                // from the device locale and a temporary Guid Id. It is added to _new_stores so
                // the returned result can be recognised in OnActivityResult.
                var store = new Store { Name = tag.StringValue, IsCustomerCreated = true, Address = new Address2() };
                store.Address.Country = GetDefaultCountry();
                store.Id = Guid.NewGuid().ToString();
                _new_stores.Add(store);
				if (_inStandaloneMode)
				{
					newStoreIntent.PutExtra("param_do_save_store_edit", true);
				}
				newStoreIntent.PutExtra("param_store_parcelable", new StoreParcelable(store));
                newStoreIntent.PutExtra("param_enable_store_edit", true);
                newStoreIntent.PutExtra("param_readonly", false);
                newStoreIntent.PutExtra("param_enable_editing_tags", _enable_tags);
                StartActivityForResult(newStoreIntent, Application.Constants.REQUEST_NEW_STORE); // add new store
            }
        }

        public void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked)
        {
            // The position indexes whichever tag list is active. Only customer-created stores can
            // be checked; any other row shows a toast and is not recorded.
            if (@checked)
            {
                if (_inSearchMode)
                {
                    if (_all_tags[position].IsCustomerCreated)
                    {
                        _selectedStoresInActionMode.Add(_all_tags[position].StoreIdentifier);
                    }
                    else 
                    {
                        Android.Widget.Toast.MakeText(this, StringResourceAccessor.GetString("NOT_SELECTABLE_ITEM"), ToastLength.Short).Show();
                        return;
                    }
                }
                else
                {
                    if (_last_used_tags[position].IsCustomerCreated)
                    {
                        _selectedStoresInActionMode.Add(_last_used_tags[position].StoreIdentifier);
                    }
                    else 
                    {
                        Android.Widget.Toast.MakeText(this, StringResourceAccessor.GetString("NOT_SELECTABLE_ITEM"), ToastLength.Short).Show();
                        return;
                    }
                }
                // The row position and the store Identifier are tracked separately. The title
                // counts rows, while delete and tag act on the Identifiers.
                _selectedRowsInActionMode.Add(position);
            }
            else
            {
                if (_inSearchMode)
                {
                    _selectedStoresInActionMode.Remove(_all_tags[position].StoreIdentifier);
                }
                else
                {
                    _selectedStoresInActionMode.Remove(_last_used_tags[position].StoreIdentifier);
                }
                _selectedRowsInActionMode.Remove(position);
            }
            _adapter.NotifyDataSetChanged();
            
            // The action mode title shows the number of checked rows, for example "3".
            mode.Title = _selectedRowsInActionMode.Count().ToString();
            Utilities.WriteLine("OnItemCheckedStateChanged( {0}, {1}, {2} )", position, id, @checked);
        }

        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_delete)
            {
                // Deletion runs only after the user confirms.
                new DialogHelper(this, null).AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_STORES"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
				{
					if (result.Result == DialogHelper.DialogResult.OK)
					{
                        Utilities.WriteLine("Following stores will be deleted:");
                        bool storeIsRequested = false;
                        // A store with a string Id is marked DELETED and changed, then saved, so
                        // the deletion is uploaded. A store without an Id but with an Identifier
                        // above 0 is deleted directly.
                        foreach (int storeId in _selectedStoresInActionMode)
                        {
                            var store = CoreFacade.Instance.GetStore(storeId);
                            if (!string.IsNullOrEmpty(store.Id))
                            {
                                storeIsRequested = true;
                                store.IsChanged = true;
                                store.Status = StatusType.DELETED;
                                CoreFacade.Instance.UpdateStore(store);
                            }
                            else if(store.Identifier > 0)
                            {
                                CoreFacade.Instance.DeleteStore(store);
                            }
                        }
                        (FindViewById(Resource.Id.editTextSearch) as EditText).SetText("", TextView.BufferType.Normal);
                        _selectedRowsInActionMode.Clear();
                        _selectedStoresInActionMode.Clear();
                        _actionMode.Finish();
					}
				});
            }
            else if (item.ItemId == Resource.Id.action_tag)
            {
                // The selected Identifiers are copied into Java Integers before the action mode
                // ends, because OnDestroyActionMode clears the selection sets.
                // PutIntegerArrayListExtra needs Java Integer values.
                IList<Java.Lang.Integer> storesIdentifiers = new List<Java.Lang.Integer>();
                foreach (int storeId in _selectedStoresInActionMode)
                {
                    storesIdentifiers.Add(new Java.Lang.Integer(storeId));
                }
                var intent = new Intent(this, typeof(TagListActivity));
                intent.PutExtra("param_taglist_context", Constants.TAGLIST_CONTEXT_CORE_STORE_TAGS);
                intent.PutIntegerArrayListExtra("selected_objects", storesIdentifiers);
                if (_actionMode != null)
                {
                    _actionMode.Finish();
                }
                StartActivity(intent);
            }
            return true;
        }

        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            // The mode is kept so that the delete and tag handlers can end it themselves.
            _actionMode = mode;
            mode.MenuInflater.Inflate(Resource.Menu.deleteonly_menu, menu);
            IMenuItem item = menu.FindItem(Resource.Id.action_delete);
            item.SetTitle(StringResourceAccessor.GetString("DELETE"));
            item = menu.FindItem(Resource.Id.action_tag);
            // When tag editing is disabled, the tag action stays in the menu but is hidden.
            if (_enable_tags)
            {
                item.SetTitle(StringResourceAccessor.GetString("TAGS"));
            }
			else
			{
                item.SetVisible(false);
			}

            mode.Title = 0.ToString();
            _adapter.SelectedStore = null; // don't show that any store is selected while in actionmode
            _adapter.NotifyDataSetChanged();
 
            return true;
        }

        /// <summary>
        /// Restores the normal selected-store highlight and drops every checked row.
        /// </summary>
        public void OnDestroyActionMode(ActionMode mode)
        {
            _actionMode = null;
            _adapter.SelectedStore = _selected_store;
            _adapter.NotifyDataSetChanged();
            _selectedRowsInActionMode.Clear();
            _selectedStoresInActionMode.Clear();
        }

        public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
        {
            // Returning false tells Android the menu was not changed.
            return false;
        }
       

        Country GetDefaultCountry()
        {
            // Matches the device locale's two-letter country code against each country's Iso2. The
            // result is null when none matches, and the new store is then left with no country.
            return (from c in _countries where c.Iso2 == Java.Util.Locale.Default.Country select c).FirstOrDefault();
        }

        #region IOnScrollListener implementation

        public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            _latestScrollVisibleItem = firstVisibleItem;
            _latestScrollVisibleItemCount = visibleItemCount;
            _latestScrollTotalItemCount = totalItemCount;
        }

        /// <summary>
        /// Loads one more page when the last row is visible. Example: first visible 5 plus 11
        /// visible equals a total of 16, which counts as the end. The result is the number of
        /// stores added, or 0.
        /// </summary>
        async Task<int> DoScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            var tcs = new TaskCompletionSource<int>();
            // Skips when nothing is loaded yet, a server fetch is already running, or no rows are
            // visible.
            if (_all_stores == null || _all_stores.Count == 0 || _loading_new_stores || visibleItemCount == 0)
            {
                tcs.SetResult(0);
                return await tcs.Task;
            }
            if (view.Id == Android.Resource.Id.List && (firstVisibleItem + visibleItemCount) == totalItemCount) // we are at the end
            {
                bool addTag = false;
                ViewTag tag = null;
                Utilities.WriteLine(string.Format("reached end. table "));
                var storeCount  = CoreFacade.Instance.GetStoreCount(); // DB
                var lastStoreCount = CoreFacade.Instance.Person == null ? storeCount : CoreFacade.Instance.Person.StoreCount; // last stored count from last retrieved person
                // If the local database already holds more stores than are loaded, the next page
                // is read locally. Only when the Person's count exceeds the database count is the
                // server asked for more.
                if (storeCount > _all_stores.Count) // check if local store has stores not visible
                {
                    IList<Store> incrementalStores = null;
                    incrementalStores = CoreFacade.Instance.GetStores(_all_stores.Count(), Utilities.StoreFetchMoreCount);

                    if (incrementalStores != null)
                    {
                        foreach (var store in incrementalStores)
                        {
                            _all_stores.Add(store);
                        }
                        PrepareLastUsedTags(tag, ref addTag);
                        _adapter.NotifyDataSetChanged();
                        tcs.SetResult(incrementalStores.Count);
                    }
                    else
                    {
                        tcs.SetResult(0);
                    }
                }
                else if (lastStoreCount > storeCount) // time to fetch new stores
                {
                    _loading_new_stores = true;
                    _statusText.SetText(StringResourceAccessor.GetString("LOADING_STORES"), TextView.BufferType.Normal);
                    var stores = await CoreFacade.Instance.LoadMoreStores(Utilities.StoreFetchMoreCount);
                    if (stores != null)
                    {
                        foreach (var store in stores)
                        {
                            _all_stores.Add(store);
                        }
                        PrepareLastUsedTags(tag, ref addTag); 
                       _adapter.NotifyDataSetChanged();
                        tcs.SetResult(stores.Count);
                    }
                    else
                    {
                        tcs.SetResult(0);
                    }
                    _loading_new_stores = false;
                }
            }
            // TrySetResult sets 0 only when no branch above has set a result yet.
            tcs.TrySetResult(0);
            return await tcs.Task;
        }

        public async void OnScrollStateChanged(AbsListView view, ScrollState scrollState)
        {
            Utilities.WriteLine("Scrollstate changed to: {0}", scrollState.ToString());
            // DoScroll runs once per gesture, when a touch scroll or fling settles to Idle. It
            // uses the positions OnScroll cached last. The method is async void because the
            // listener signature requires void.
            if (_scrollState == ScrollState.Fling || _scrollState == ScrollState.TouchScroll)
            {
                if (scrollState == ScrollState.Idle)
                {
                    await DoScroll(view, _latestScrollVisibleItem, _latestScrollVisibleItemCount, _latestScrollTotalItemCount);
                }
            }
            _scrollState = scrollState;
        }
        #endregion
	}
}

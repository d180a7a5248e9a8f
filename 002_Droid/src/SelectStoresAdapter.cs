/*
 * Feeds a list of ViewTag rows to an Android list view, inflating one of four layouts by row type
 * and filling store rows with title, address, distance, a type badge, logo, lock and sync
 * indicators. GetView reuses a recycled view only when the ViewTag stored in its Tag has the same
 * type as the row; otherwise it inflates a fresh layout. Row highlighting comes from a single
 * selected store id, or, when that is null, from the shared set of selected store identifiers.
 * Standalone mode hides the add button and clears its listener; otherwise the button gets a
 * pressed-state drawable and the row's own listener.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using View = Android.Views.View;
using Color = Android.Graphics.Color;

namespace com.torrolix.mobile.droid
{
    public class SelectStoresAdapter : BaseAdapter<ViewTag>, View.IOnLongClickListener
    {
        protected IList<ViewTag> _items;
        protected Activity _context;
        /// <summary>
        /// Placeholder logo shown on every store row before a download finishes, or kept when the
        /// row has no image at all.
        /// </summary>
        protected int _default_image_resid = Resource.Mipmap.logo_around_darkblue;
        protected const int DESCRIPTION_MAX_LENGTH = 100;
        /// <summary>
        /// Store identifiers to highlight when no single store id is selected; may be null, in
        /// which case nothing is highlighted this way.
        /// </summary>
        protected HashSet<int> _selectedStores;
        protected Android.Graphics.Color _my_color;
		/// <summary>
		/// When non-null this overrides _selectedStores for highlighting and also switches the
		/// matching row's add button to the darker pressed drawable.
		/// </summary>
		protected string _selected_store;
		/// <summary>
		/// Pressed-state colours for the add button, a normal one and a darker one for the
		/// highlighted row.
		/// </summary>
		protected Color _selected_color = new Color(211, 211, 211);
		protected Color _dark_selected_color = new Color(195, 195, 195);
		protected View _prev_sel_view;
        protected bool _inStandAloneMode = false;

		/// <summary>
		/// Identifiers shown as locked in addition to those the core facade reports as locked; may
		/// be null.
		/// </summary>
		protected HashSet<int> _lockedStores;

		/// <summary>
		/// The accent colour is read from the activity's application object, so that object must be
		/// the Application type used here; otherwise the as-cast yields null and the property
		/// access throws.
		/// </summary>
		public SelectStoresAdapter(IList<ViewTag> tags, Activity context, HashSet<int> selectedStores, HashSet<int> lockedStores, bool standAlone)
        {
            _items = tags;
            _context = context;
            _selectedStores = selectedStores;
            _my_color = (_context.ApplicationContext as Application).ApplicationColor;
            _inStandAloneMode = standAlone;
			_lockedStores = lockedStores;
        }

		/// <summary>
		/// Only a pressed state is added and there is no fallback state, so outside the pressed
		/// state no colour is drawn behind the button.
		/// </summary>
		private StateListDrawable GetStateListDrawable()
		{
			var states = new StateListDrawable();
			states.AddState(new int[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(this._selected_color));
			return states;
		}
		/// <summary>
		/// The empty state array matches any state, giving a light gray fallback that equals the
		/// highlighted row background, while presses show the darker colour.
		/// </summary>
		private StateListDrawable GetDarkStateListDrawable()
		{
			var states = new StateListDrawable();
			states.AddState(new int[] { Android.Resource.Attribute.StatePressed }, new ColorDrawable(this._dark_selected_color));
			states.AddState(new int[] { }, new ColorDrawable(Android.Graphics.Color.LightGray));
			return states;
		}
		/// <summary>
		/// Replacing the list does not refresh the list view by itself; the caller has to notify
		/// the adapter of the change.
		/// </summary>
		public IList<ViewTag> Tags
		{
			get { return _items; }
			set { _items = value; }
        }

        public string SelectedStore
        {
            get { return _selected_store; }
            set { _selected_store = value; }
        }

        /// <summary>
        /// The row position doubles as the id, so ids follow positions rather than the items
        /// themselves.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }
        /// <summary>
        /// Builds or recycles the row view, stores the row's ViewTag in its Tag, then binds either
        /// store fields or header and create-store content depending on the row type.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewTag item = _items[position];

            // Header, create-store and gray separator rows carry no store data and skip all the
            // store binding below.
            bool isHeaderOrCreateStore = (item.Type == ViewTag.TagType.HEADER) || (item.Type == ViewTag.TagType.CREATE_STORE) || (item.Type == ViewTag.TagType.GRAY_SEPARATOR);

            View view = convertView;
            // A recycled view keeps its previous ViewTag in Tag; a view built for another row type
            // lacks the child ids this row needs, so a new layout is inflated. Example: a header
            // view offered for a store row is discarded.
            if (view == null || ((ViewTag)view.Tag).Type != item.Type)
            {
                if (isHeaderOrCreateStore)
                {
                    if (item.Type == ViewTag.TagType.HEADER)
                    {
                        view = _context.LayoutInflater.Inflate(Resource.Layout.subject_view_header_divider, null);
                    }
                    else if (item.Type == ViewTag.TagType.CREATE_STORE)
                    {
                        view = _context.LayoutInflater.Inflate(Resource.Layout.create_store_view, null);
                    }
                    else if (item.Type == ViewTag.TagType.GRAY_SEPARATOR)
                    {
                        view = _context.LayoutInflater.Inflate(Resource.Layout.select_stores_separator_view, null);
                    }
                }
                else
                {
                    // Every other row type shares the store layout.
                    view = _context.LayoutInflater.Inflate(Resource.Layout.select_store_view, null);
                }
            }
            else
            {
                if (((ViewTag)view.Tag).Type == item.Type)
                    view = convertView;
            }
            // Set before binding so that the next recycle check sees this row's type.
            view.Tag = item;
            if (!isHeaderOrCreateStore)
            {
                // The single selected id wins: with _selected_store "A", a row whose
                // StoreIdentifier is in the set but whose StoreId is "B" stays transparent.
                if (_selected_store != null)
                {
                    if (item.StoreId == _selected_store)
                    {
                        view.SetBackgroundColor(Android.Graphics.Color.LightGray);
                    }
                    else
                    {
                        view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                    }
                }
                else if (_selectedStores != null && _selectedStores.Contains(item.StoreIdentifier))
                {
                    view.SetBackgroundColor(Android.Graphics.Color.LightGray);
                }
                else
                {
                    view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                }

                TextView title = (TextView)view.FindViewById(Resource.Id.TagTitle);
                title.SetText(item.Title, TextView.BufferType.Normal);
                
                // Only this row type fills the address line.
                if(item.Type == ViewTag.TagType.SELECT_STORE_VIEW){

                    title = (TextView)view.FindViewById(Resource.Id.store_address_view);
                    title.SetText(item.StoreAddress, TextView.BufferType.Normal);
                    
                }

                // Distance text is drawn in the application accent colour.
                title = (TextView)view.FindViewById(Resource.Id.TagDistance);
                title.SetTextColor(_my_color);
                title.SetText(item.StoreDistance, TextView.BufferType.Normal);

                ImageView logo2 = (ImageView)view.FindViewById(Resource.Id.MyStoreLogo);
                ImageView add_btn = view.FindViewById<ImageView>(Resource.Id.btn_add_store_calculator);
                TextView my_store = view.FindViewById<TextView>(Resource.Id.TagIsFav);
                // Customer-created and connected stores show an uppercase badge in place of the
                // small logo, online stores show the logo instead, and any other type shows
                // neither.
                if (item.StoreType == StoreType.CUSTOMER_CREATED)
                {
                    my_store.Visibility = ViewStates.Visible;
                    logo2.Visibility = ViewStates.Invisible;
                    my_store.SetText(StringResourceAccessor.GetString("CREATED_BY_ME").ToUpper(), TextView.BufferType.Normal);
                }
                else if ((item.StoreType == StoreType.CONNECTED) || (item.StoreType == StoreType.CONNECTED_INACTIVE))
                {
                    my_store.Visibility = ViewStates.Visible;
                    logo2.Visibility = ViewStates.Invisible;
                    my_store.SetText(StringResourceAccessor.GetString("CONNECTED_STORE").ToUpper(), TextView.BufferType.Normal);
                }
                else if (item.StoreType == StoreType.ONLINE)
                {
                    my_store.Visibility = ViewStates.Invisible;
                    logo2.Visibility = ViewStates.Visible;
                }
                else
                {
                    logo2.Visibility = ViewStates.Invisible;
                    my_store.Visibility = ViewStates.Invisible;
                }

                if (!_inStandAloneMode)
                {
                    StateListDrawable d = GetStateListDrawable();
                    // The highlighted row gets the darker drawable so that the pressed colour
                    // still shows against its light gray background.
                    if ((item.StoreId != null) && (_selected_store != null) && (item.StoreId == _selected_store))
                    {
                        d = GetDarkStateListDrawable();
                    }
                    add_btn.SetOnClickListener(item.Listener);
                    add_btn.SetBackgroundDrawable(d);
                    add_btn.Visibility = ViewStates.Visible;
                }
                else
                {
                    logo2.SetOnClickListener(null);
                    add_btn.SetOnClickListener(null);
                    add_btn.Visibility = ViewStates.Invisible;
                }
                
                // Both views carry the row item so that click handlers can find which store was
                // tapped.
                logo2.Tag = item;
                add_btn.Tag = item;

                // logo2 now points at the main store image; the placeholder is set first so a
                // recycled view never shows the previous row's picture while a download runs.
                logo2 = view.FindViewById<ImageView>(Resource.Id.StoreLogo);
                logo2.Tag = item;
                var pbActivity = view.FindViewById(Resource.Id.pbProgress) as ProgressBar;
                logo2.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                if (item.ImageUrl != null && item.ImageUrl.Length > 0)
                {
                    // The download is requested as a square of 70 dp converted to pixels for this
                    // screen.
                    float iconSize = ScreenMetrics.DpToPixels(70, _context);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, logo2, true, pbActivity, null, (int)iconSize, (int)iconSize, null, null,false);
                }
                else
                {
                    // Without a URL the progress bar is hidden, and a bitmap carried by the row,
                    // if any, replaces the placeholder.
                    pbActivity.Visibility = ViewStates.Invisible;
                    if (item.ImageViewBitmap != null)
                    {
                        logo2.SetImageBitmap(item.ImageViewBitmap);
                    }

                }

				// Remembered so that the sync icon below can show the on-hold state for locked
				// stores.
				bool isLocked = false;
                ImageView lockIcon2 = view.FindViewById<ImageView>(Resource.Id.lock_icon2);
                // A store counts as locked if the core reports its store upload as locked or if
                // its identifier is in the caller's locked set.
                if (CoreFacade.Instance.IsLocked(item.StoreIdentifier, UploadType.Stores) || (_lockedStores != null && _lockedStores.Contains(item.StoreIdentifier)) )
				{
                    lockIcon2.Visibility = ViewStates.Visible;
					isLocked = true;
				}
				else
                {
                    lockIcon2.Visibility = ViewStates.Invisible;
                }

				ImageView syncState = view.FindViewById<ImageView>(Resource.Id.syncState);
				// The sync icon may be absent from the inflated layout, so a missing view is
				// skipped.
				if (syncState != null)
				{
					if (!item.IsChanged)
					{
						syncState.Visibility = ViewStates.Invisible;
					}
					else
					{
						syncState.Visibility = ViewStates.Visible;

						// Changed rows that are locked or still have Uniqueid 0 show the on-hold
						// icon, with a light variant in dark mode; other changed rows show the
						// plain sync icon.
						if (isLocked || item.Uniqueid == 0)
						{
							syncState.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Mipmap.sync_onhold_light : Resource.Mipmap.sync_onhold, 0, 0));
						}
						else
						{
							syncState.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Mipmap.sync, 0, 0));
						}
					}
				}
			}
            else
            {
                // Non-store rows drop any long-click listener left on the view.
                view.SetOnLongClickListener(null);
                if (item.Type == ViewTag.TagType.HEADER)
                {
                    TextView header = view.FindViewById<TextView>(Resource.Id.header_subject);
                    // Header text is always shown in uppercase.
                    header.SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
                }
                else if (item.Type == ViewTag.TagType.CREATE_STORE)
                {
                    TextView title = view.FindViewById<TextView>(Resource.Id.tv_create_store_subject_title);
                    title.SetText(item.Title, TextView.BufferType.Normal);
                    TextView desc = view.FindViewById<TextView>(Resource.Id.tv_create_store_subject_text);
                    desc.SetText(item.StringValue, TextView.BufferType.Normal);
                    ImageView icon = view.FindViewById<ImageView>(Resource.Id.iv_create_store_subject_bg);
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                    // Only the create-store icon is clickable here; it gets the row's listener and
                    // carries the row as its tag.
                    icon.SetOnClickListener(item.Listener);
                    icon.Tag = item;
                }
            }
            view.Tag = item;
            return view;
        }

        /// <summary>
        /// Consumes every long click without any action; returning true marks it as handled, so no
        /// normal click follows it.
        /// </summary>
        public bool OnLongClick(Android.Views.View v)
        {
            return true;
        }

        public override int Count
        {
            get
            {
                // LINQ Count() on the list; a null list throws here.
                return _items.Count();
            }
        }

        /// <summary>
        /// Indexes the current list directly, so an out-of-range position throws.
        /// </summary>
        public override ViewTag this[int index]
        {
            get
            {
                return _items[index];
            }
        }
    }
}

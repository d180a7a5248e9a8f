/*
 * Binds a list of ViewTag items to Android list rows: for each position it picks a row layout from
 * the item's Type, inflates a new row or reuses the recycled one, then fills text, hints, colors,
 * images and switches and wires the item's listeners. The constructor points both _listview_items
 * and _match_list at the same content, but Count, the indexer and GetView read only _match_list,
 * so replacing MatchList (as a filter can) changes what is drawn while ListviewItems keeps the
 * full set. The _readOnly flag runs through every binding path: it decides whether edit fields are
 * enabled, which colors and press backgrounds they get, whether edit and add icons show, and
 * whether InitializeCallbacks attaches click listeners. Row reuse works by stamping the inflated
 * layout resource id into the row's Id, so a recycled view is reused only when it came from the
 * same layout. OnClick keeps one highlighted row at a time through _prev_sel_view.
 */
using System.Collections.Generic;
using System.Collections;
using Android.App;
using Android.Widget;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Graphics;
using com.torrolix.mobile.core;
using Android.Support.Design.Widget;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Android.Text;
using Android.Text.Style;
using Android.OS;
using Android.Util;
using FL_WK_DroidLayout;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Adapter to be used with ListView.
	/// </summary>
	/// <remarks>
	/// The adapter is used to draw the items in a <see cref="ListView"/>.
	/// The adapter inherits from <see cref="BaseAdapter{T}"/> for performance and has
	/// a generic parameter T of type <see cref="ViewTag"/>.
	/// The adapter also implements the interface <see cref="IFilterable"/> for receiving search results.
	/// It also implements the interface <see cref="IOnClickListener"/> for receiving callbacks.
	/// </remarks>
	public class GenericListAdapter : BaseAdapter<ViewTag>, IFilterable, View.IOnClickListener, FloatLabeledEditText.IOnTouchHandler
    {
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="context">The owner <see cref="Activity"/>.</param>
		/// <param name="content">The collection (IList<ViewTag> of data to show in the ListView.</param>
		/// <param name="readOnly">True if adapter should be in readonly mode, false if user should be able to edit.</param>
        public GenericListAdapter(Activity context, IList<ViewTag> content, bool readOnly, Application app = null)
        {
            // The activity is kept for inflating rows, reading resources and colors, and
            // converting dp sizes to pixels in every binding branch.
            _context = context;
            // Both lists start as the same instance, so until a filter or caller replaces
            // MatchList, the rows shown are exactly the content passed in.
            _listview_items = content;
            _match_list = content;
            _readOnly = readOnly;
            // _app is always taken from the activity's ApplicationContext and cast to Application,
            // the type whose ProfilePicture, background pictures and ApplicationColor the row code
            // reads; the cast throws InvalidCastException if the running application is of another
            // type.
            _app = (Application)context.ApplicationContext;
            // The default display is captured once here, at construction.
            _display = _context.WindowManager.DefaultDisplay;
            // -1 marks that no row position is currently recorded as touched.
            this.OnTouchPosition = -1;
		}

        /// <summary>
        /// When the garbage collector finalizes the adapter, the cached receipt thumbnail's native
        /// pixel memory is released if a bitmap was ever stored.
        /// </summary>
        ~GenericListAdapter()
        {
			// The thumbnail is only present if something assigned it, so a null field means there
			// is nothing to recycle.
			if (_receipt_thumbnail != null)
                _receipt_thumbnail.Recycle();

		}

		#region IGenericListAdapter Members

		/// <summary>
		/// Gets and sets the selected store (id).
		/// </summary>
		/// <value>
		/// The store ID of sleected store.
		/// </value>
		public string SelectedStore
        {
			// Holds the StoreId of the last store row tapped while selection was supported; null
			// until such a tap or an explicit set.
			get
			{
				return _selected_store;
			}
			set
			{
				// Setting this does not repaint any row; the highlighted view in _prev_sel_view
				// stays as it was.
				_selected_store = value;
			}
		}

		/// <summary>
		/// Gets or sets the match list. The match list is used when the user searches in the ListView.
		/// </summary>
		/// <value>
		/// The match list.
		/// </value>
		public IList<ViewTag> MatchList
        {
            // This is the list the ListView actually shows: Count, the indexer and GetView all
            // read it.
            get { return _match_list; }
            // Replacing the match list changes row count and positions at once; the caller must
            // follow with NotifyDataSetChanged so the ListView re-queries Count and rebinds rows.
            set { _match_list = value; }
        }
				
		/// <summary>
		/// Gets or sets the content to show in the ListView.
		/// </summary>
		/// <value>
		/// The content to show in the ListView.
		/// </value>
		public IList<ViewTag> ListviewItems
        {
			get
			{
				// Returns the full, unfiltered content set, not necessarily what is displayed.
				return _listview_items;
			}
			set
			{
				// Only the full list is replaced; _match_list keeps pointing at the old content,
				// so the visible rows do not change until MatchList is also set.
				_listview_items = value;
			}
        }

		/// <summary>
		/// Gets the Filter class used to filter the ListView.
		/// </summary>
		/// <value>
		/// An Android Filter class.
		/// </value>
		public Filter Filter
        {
			get 
			{
				// A fresh TitleFilter bound to this adapter is built on every access, so no filter
				// state is kept between reads of this property.
				return new TitleFilter(this);
			}
		}

		/// <summary>
		/// Gets or sets the currently used organization object.
		/// </summary>
		/// <value>
		/// The organization object used.
		/// </value>
		public Organization Organization { get; set; }

        #endregion

        

        /// <summary>
        /// Builds a background that shows the selected color only while pressed; in every other
        /// state no drawable matches, so the view draws no background.
        /// </summary>
        private StateListDrawable GetStateListDrawable()
        {
            // A new StateListDrawable is made per call, while the pressed-state ColorDrawable
            // instance is the shared field.
            var ret = new StateListDrawable();
            ret.AddState(new int[] {Android.Resource.Attribute.StatePressed }, this._selectedColorDrawable);
            return ret;
        }

        /// <summary>
        /// Wraps an existing background so pressing shows the selected color and every other state
        /// shows the original drawable.
        /// </summary>
        private StateListDrawable GetStateListDrawable(Drawable drawableDefault)
        {
            var ret = new StateListDrawable();
            // The pressed entry must be added before the catch-all; StateListDrawable picks the
            // first entry whose state set matches, and the empty set matches everything, so
            // reversing the order would hide the pressed color.
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._selectedColorDrawable);
            // An empty state array matches any state, making drawableDefault the fallback
            // background.
            ret.AddState(new int[] { }, drawableDefault);
            return ret;
        }

        /// <summary>
        /// Read-only counterpart: pressing shows a transparent color, so there is no visible press
        /// feedback and no background otherwise.
        /// </summary>
        private StateListDrawable GetTransparentStateListDrawable()
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._transparentColorDrawable);
            return ret;
        }
        
        /// <summary>
        /// Read-only wrap of an existing background: the original shows in all states and pressing
        /// adds only a transparent layer, so taps give no highlight.
        /// </summary>
        private StateListDrawable GetTransparentStateListDrawable(Drawable drawableDefault)
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._transparentColorDrawable);
            ret.AddState(new int[] { }, drawableDefault);
            return ret;
        }

        /// <summary>
        /// Header variant: the default state is the selected_background_dark resource color and
        /// pressing switches to the darker selected color.
        /// </summary>
        private StateListDrawable GetDarkStateListDrawable()
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._darkSelectedColorDrawable);
            // The resource color is read at each call from the activity's resources, so it follows
            // the current configuration.
            ret.AddState(new int[] { }, new ColorDrawable(_context.Resources.GetColor(Resource.Color.selected_background_dark)));
            return ret;
        }


        /// <summary>
        /// Changing this affects only rows bound after the change; rows already on screen keep
        /// their colors, enabled state and listeners until GetView runs for them again.
        /// </summary>
        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        /// <summary>
        /// Positions index the filtered _match_list, not the full ListviewItems list.
        /// </summary>
        public override ViewTag this[int position]
        {
            get { return _match_list[position]; }
        }

        /// <summary>
        /// The id is just the position, so the same item gets a different id after filtering moves
        /// it.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }
        /// <summary>
        /// Row count comes from the filtered list.
        /// </summary>
        public override int Count
        {
            get
            {
				// A null match list is treated as an empty list instead of throwing.
				if (_match_list == null)
                    return 0;
                return _match_list.Count;
            }
        }


        /// <summary>
        /// Handles single selection highlighting: a tapped row turns light gray and the previously
        /// highlighted row turns transparent; two kinds of tag are handled and both share
        /// _prev_sel_view.
        /// </summary>
        public void OnClick(View v)
        {
            
            // The first branch is for tags that carry a TorrolixView; highlighting then applies to
            // that view's CurrentView rather than to the tapped view.
            if((v.Tag as ViewTag).View != null)
            {
                TorrolixView fview = (v.Tag as ViewTag).View;
                // Views that do not support selection fall through and nothing is done.
                if (fview.SupportSelection())
                {
                    View fv = fview.CurrentView;
                    // Tapping the already highlighted view repaints nothing; only a tap on a
                    // different view swaps the highlight.
                    if (!(fv.Equals(_prev_sel_view)))
                    {
                        fv.SetBackgroundColor(Android.Graphics.Color.LightGray);
                        // On the first selection there is no previous view to clear.
                        if (_prev_sel_view != null)
                            _prev_sel_view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                    }
                    // Recorded even on a repeat tap, so _prev_sel_view always names the last
                    // highlighted view.
                    _prev_sel_view = fv;
                    return;
                }
            }
            else
            {
                // Tags that are not ViewTags give null here and the click is ignored.
                ViewTag item = v.Tag as ViewTag;
                if (item != null)
                {
                    // Store rows are selectable only while SupportSelection is true; otherwise
                    // taps on them change nothing.
                    if (item.Type == ViewTag.TagType.SELECT_STORE_VIEW && _supportSelection)
                    {
                        // The selected store id is updated on every tap of a store row, including
                        // a repeat tap on the same row.
                        _selected_store = item.StoreId;

                        // Same rule as above: only a different view triggers the color swap.
                        if (!(v.Equals(_prev_sel_view)))
                        {
                            v.SetBackgroundColor(Android.Graphics.Color.LightGray);
                            if (_prev_sel_view != null)
                                _prev_sel_view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                        }
                        // Because the same field serves both branches, highlighting a store row
                        // clears a highlighted TorrolixView and vice versa.
                        _prev_sel_view = v;
                    }
                }
            }
            
        }

        /// <summary>
        /// Only forwards to the base class; the ListView then re-reads Count and rebinds visible
        /// rows through GetView.
        /// </summary>
        public override void NotifyDataSetChanged()
        {
			base.NotifyDataSetChanged();
        }

        /// <summary>
        /// Touch notifications from FloatLabeledEditText are accepted and ignored; no adapter state
        /// changes.
        /// </summary>
        public void OnTouchUp(int position, EditText view)
        {
        }

        /// <summary>
        /// Like OnTouchUp, the touch-down callback is accepted and changes nothing; OnTouchPosition
        /// is not updated here.
        /// </summary>
        public void OnTouchDown(int position, EditText view)
        {
        }

        /// <summary>
        /// Dispatches on the item's Type to one binding branch; each branch obtains a row through a
        /// GetView helper (or builds one in code), fills it from the item, and the row's own Tag is
        /// set to the item at the end.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // The item comes from the filtered list, so position must be below Count.
            ViewTag item = _match_list[position];
            View view = null;

            // These five text types share the single-line floating-label layout and identical
            // binding.
            if (item.Type == ViewTag.TagType.COMMENT || item.Type == ViewTag.TagType.PERSON_FIRST_NAME || item.Type == ViewTag.TagType.PERSON_LAST_NAME || item.Type == ViewTag.TagType.PERSON_PASSWORD || item.Type == ViewTag.TagType.PERSON_CONFIRM_PASSWORD)
            {
                // The type set is handed to the overload, but reuse is decided by layout id alone,
                // so any row inflated from list_item_float_edit can be reused here.
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.COMMENT);
                types.Add(ViewTag.TagType.PERSON_FIRST_NAME);
                types.Add(ViewTag.TagType.PERSON_LAST_NAME);
                types.Add(ViewTag.TagType.PERSON_PASSWORD);
                types.Add(ViewTag.TagType.PERSON_CONFIRM_PASSWORD);
                bool reused = false;
                // reused is true only when convertView was inflated from this same layout; it
                // later decides whether the background must be wrapped.
                view = GetView(convertView, parent, types, Resource.Layout.list_item_float_edit, out reused);
                // Every floating-label layout used here holds its FloatLabeledEditText under the
                // id fletTotalAmount, whatever the field is.
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                // The item is kept on the label so code working from the label can find the bound
                // ViewTag.
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                // The item's title becomes the floating hint that stays visible above the field
                // once text is present.
                floatLabel.SetHint(item.Title);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                // Enabled only when not read-only and the item has a Listener or TextWatcher, see
                // SetEditTextEnableStatus.
                SetEditTextEnableStatus(editText, item);
                // Taps on the field go to the item's listener; the field itself is never typed
                // into within the row.
                editText.SetOnClickListener(item.Listener);
                // With focus disabled the field cannot take keyboard input in the list; a tap goes
                // straight to the click listener.
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                // The press background wraps the field's current background only on a fresh
                // inflation; a reused row already carries the wrapper, so wrapping again would
                // nest it, and a reused row keeps the read-only choice made when it was first
                // inflated.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                // The field's tag lets the shared listener learn which item was tapped.
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.NOTES || item.Type == ViewTag.TagType.STORE_NAME_SINGLE_LINE || item.Type == ViewTag.TagType.STORE_ORG_NUMBER || item.Type == ViewTag.TagType.STORE_STREET || item.Type == ViewTag.TagType.STORE_CITY || item.Type == ViewTag.TagType.STORE_ZIP_CODE || item.Type == ViewTag.TagType.STORE_PHONE || item.Type == ViewTag.TagType.STORE_WEB || item.Type == ViewTag.TagType.BANK_ACCOUNT_NUMBER || item.Type == ViewTag.TagType.CARD_TRANSACTION_PROP)
            {
                // Each branch declares its own reused flag because every branch calls the helper
                // separately.
                bool reused = false;
                // NOTES is checked in its own if before the chain below; since NOTES matches none
                // of the chain's conditions, the view chosen here survives.
                if (item.Type == ViewTag.TagType.NOTES)
                    view = GetView(convertView, parent, ViewTag.TagType.NOTES, Resource.Layout.list_item_float_edit_multiline, out reused);

                // BANK_ACCOUNT_NUMBER, like NOTES, uses the multiline layout; the store fields and
                // card transaction property use the single-line one.
                if (item.Type == ViewTag.TagType.BANK_ACCOUNT_NUMBER)
                    view = GetView(convertView, parent, ViewTag.TagType.BANK_ACCOUNT_NUMBER, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.STORE_NAME_SINGLE_LINE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_NAME_SINGLE_LINE, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_ORG_NUMBER)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_ORG_NUMBER, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_STREET)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_STREET, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_CITY)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_CITY, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_ZIP_CODE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_ZIP_CODE, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_PHONE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_PHONE, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORE_WEB)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_WEB, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.CARD_TRANSACTION_PROP)
                    view = GetView(convertView, parent, ViewTag.TagType.CARD_TRANSACTION_PROP, Resource.Layout.list_item_float_edit, out reused);

                // The rest of this branch is the same binding as the first text branch: label
                // hint, value, enabled state, color, listener and background.
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                // StringValue is shown as plain text; a null value leaves the field empty.
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetEditTextColor(item, editText);
                // Enabled state must be decided after the text is set so a disabled field still
                // shows its value.
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                // Background wrapping again happens only on fresh inflation, so read-only mode
                // changes do not reach recycled rows.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                // Tagging the edit text lets item.Listener identify the tapped field's item.
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.AMOUNT || item.Type == ViewTag.TagType.DESCRIPTION || item.Type == ViewTag.TagType.ACTIVITY_NAME)
            {
                // AMOUNT and ACTIVITY_NAME get their own type key, every other type reaching this
                // branch is bound as DESCRIPTION; all three use the single-line layout.
                bool reused = false;
                if (item.Type == ViewTag.TagType.AMOUNT)
                    view = GetView(convertView, parent, ViewTag.TagType.AMOUNT, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.ACTIVITY_NAME)
                    view = GetView(convertView, parent, ViewTag.TagType.ACTIVITY_NAME, Resource.Layout.list_item_float_edit, out reused);
                else
                    view = GetView(convertView, parent, ViewTag.TagType.DESCRIPTION, Resource.Layout.list_item_float_edit, out reused);

                // Binding below is the common floating-label pattern shared with the earlier text
                // branches.
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.PERSONAL_NUMBER)
            {
                // Personal number rows always use the multiline layout and show a fixed action
                // label instead of the value.
                bool reused = false;
                // The value itself is never put on screen in this branch; only the title and the
                // action text appear.
                view = GetView(convertView, parent, ViewTag.TagType.PERSONAL_NUMBER, Resource.Layout.list_item_float_edit_multiline, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                floatLabel.SetHint(item.Title);
                // The field shows the localized CHANGE string rather than item.StringValue.
                editText.SetText(StringResourceAccessor.GetString("CHANGE", null), TextView.BufferType.Normal);
                editText.Tag = item;
                // Read-only rows use white or black text by dark mode; editable rows use dark red
                // to mark the field as an action.
                editText.SetTextColor(_readOnly ? new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)) : Color.DarkRed);
                SetEditTextEnableStatus(editText, item);
                editText.Focusable = false;
                editText.SetOnClickListener(item.Listener);
                // As elsewhere, only a newly inflated row gets its background wrapped with the
                // press drawable.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
            }
            else if (item.Type == ViewTag.TagType.STORE_NAME || item.Type == ViewTag.TagType.RECEIPTTAG || item.Type == ViewTag.TagType.DATE_FORMAT || item.Type == ViewTag.TagType.PERSON_EMAIL || item.Type == ViewTag.TagType.PERSON_PHONE || item.Type == ViewTag.TagType.STORE_COUNTRY || item.Type == ViewTag.TagType.STORETAG || item.Type == ViewTag.TagType.PERSON_EXTRA_EMAIL)
            {
                // Eight value-or-tag types; all use the multiline layout except STORE_COUNTRY,
                // which uses the single-line one.
                bool reused = false;
                if (item.Type == ViewTag.TagType.RECEIPTTAG)
                    view = GetView(convertView, parent, ViewTag.TagType.RECEIPTTAG, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.STORE_NAME)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_NAME, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.DATE_FORMAT)
                    view = GetView(convertView, parent, ViewTag.TagType.DATE_FORMAT, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_EMAIL)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_EMAIL, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_PHONE)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_PHONE, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.STORE_COUNTRY)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_COUNTRY, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.STORETAG)
                    view = GetView(convertView, parent, ViewTag.TagType.STORETAG, Resource.Layout.list_item_float_edit_multiline, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_EXTRA_EMAIL)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_EXTRA_EMAIL, Resource.Layout.list_item_float_edit_multiline, out reused);

                // Label, hint, enabled state, listener, focus and color follow the common pattern
                // after the layout is chosen.
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                // Tag rows show the item's joined TagNames; all other types in this branch show
                // StringValue.
                if (item.Type == ViewTag.TagType.RECEIPTTAG || item.Type == ViewTag.TagType.STORETAG)
                    editText.SetText(item.TagNames, TextView.BufferType.Normal);
                else
                    editText.SetText(item.StringValue, TextView.BufferType.Normal);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                // The field is enabled only when the adapter is editable and the item has a
                // listener or a text watcher.
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                // Background wrapping is limited to fresh rows, as in the other text branches.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
            }
            else if (item.Type == ViewTag.TagType.DATE_OF_PURCHASE)
            {
                // Purchase date rows use the single-line layout; the date is formatted here rather
                // than taken from StringValue.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.DATE_OF_PURCHASE, Resource.Layout.list_item_float_edit, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                // The date is shown with the current culture's short date format; when Datetime
                // has no value no text is set.
                if (item.Datetime.HasValue)
                    editText.SetText(item.Datetime.Value.ToShortDateString(), TextView.BufferType.Normal);
                // A required hint in red is set only when Datetime equals DateTime.MinValue, see
                // SetHintDateTime.
                SetHintDateTime(item, editText);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                editText.SetOnClickListener(item.Listener);
                // Enabled state is decided by read-only mode and whether the item carries a
                // listener or text watcher.
                SetEditTextEnableStatus(editText, item);
                editText.Focusable = false;
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                // Color is applied last, after the background, using the same rules as other
                // editable fields.
                SetEditTextColor(item, editText);
            }
            else if (item.Type == ViewTag.TagType.VERIFICATIONNUMBER)
            {
                // Verification number rows have their own layout whose field id is
                // verification_edit rather than row_text.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.VERIFICATIONNUMBER, Resource.Layout.list_item_verification_number, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.verification_edit);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                // Uses the TextView color rule, which looks only at read-only mode and the item's
                // Listener, not its TextWatcher.
                SetTextColor(item, editText);
                // The field is disabled in every mode, so it is display-only regardless of
                // _readOnly.
                editText.Enabled = false;
                editText.Focusable = false;
            }
            else if (item.Type == ViewTag.TagType.CUSTOM_FIELD)
            {
                // Custom fields use the single-line layout and the common binding, with a hint
                // built from two item fields.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CUSTOM_FIELD, Resource.Layout.list_item_float_edit, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                // The hint joins Title and TitleExtra, e.g. Title "Project" and TitleExtra "code"
                // give "Project (code)"; a null TitleExtra yields "Project ()".
                floatLabel.SetHint(item.Title + " (" + item.TitleExtra + ")");
                SetEditTextColor(item, editText);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                // Fresh rows only: the existing background is wrapped with the press drawable
                // chosen by read-only mode.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.PERSON_PASSWORD_WEB)
            {
                // Password-on-web rows show only a title and a click target.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.PERSON_PASSWORD_WEB, Resource.Layout.list_item_password_web, out reused);
                view.FindViewById<TextView>(Resource.Id.password_web_title).SetText(item.Title, TextView.BufferType.Normal);
                // overridReadstatus is true, so this row stays clickable even in read-only mode;
                // InitializeCallbacks also colors the view and sets its tag when the item has a
                // listener.
                InitializeCallbacks(item, view, false, true);
            }
            else if (item.Type == ViewTag.TagType.GRAY_SEPARATOR)
            {
                // Separator rows need no binding beyond inflating or reusing their layout.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.GRAY_SEPARATOR, Resource.Layout.list_item_gray_separator, out reused);
            }
            else if (item.Type == ViewTag.TagType.STORE_CREATE)
            {
                bool reused = false;
                // Store create rows show the value, a required-style hint, a button and a title.
                view = GetView(convertView, parent, ViewTag.TagType.STORE_CREATE, Resource.Layout.list_item_store_create, out reused);
                TextView textView = (TextView)view.FindViewById(Resource.Id.store_create_value);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                // An empty text argument means the required hint logic in SetHint applies to this
                // field.
                SetHint(item, textView, "");
                ImageButton button = view.FindViewById(Resource.Id.store_create_button) as ImageButton;
                // Only the button is wired; the value and title text views receive no listener
                // here.
                InitializeCallbacks(item, button, false, false);
                textView = (TextView)view.FindViewById(Resource.Id.store_create_title);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.CURRENCY || item.Type == ViewTag.TagType.PAYMENT_TYPE)
            {
                // Currency and payment type share the multiline layout and key reuse on layout id;
                // item.Type is passed only as the type key.
                bool reused = false;
                view = GetView(convertView, parent, item.Type, Resource.Layout.list_item_float_edit_multiline, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                // The item's TextWatcher is handed to the FloatLabeledEditText for this row.
                floatLabel.TextWatcher = item.TextWatcher;
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                // A TextWatcher alone is enough to enable the field, even without a click
                // listener.
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                // Color is applied after the background so it uses the same editable-or-not rule
                // as the enabled state.
                SetEditTextColor(item, editText);
            }
            else if (item.Type == ViewTag.TagType.VAT || item.Type == ViewTag.TagType.EXCHANGE_RATE || item.Type == ViewTag.TagType.TIP)
            {
                // VAT, tip and exchange rate each get their own type key but share the single-line
                // layout, so rows are interchangeable between them.
                bool reused = false;
                if (item.Type == ViewTag.TagType.VAT)
                    view = GetView(convertView, parent, ViewTag.TagType.VAT, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.TIP)
                    view = GetView(convertView, parent, ViewTag.TagType.TIP, Resource.Layout.list_item_float_edit, out reused);
                else if (item.Type == ViewTag.TagType.EXCHANGE_RATE)
                    view = GetView(convertView, parent, ViewTag.TagType.EXCHANGE_RATE, Resource.Layout.list_item_float_edit, out reused);

                // Common floating-label binding follows; the value is StringValue exactly as
                // provided.
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(Resource.Id.row_text);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetEditTextColor(item, editText);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                // Fresh rows get the background wrapper; recycled ones already have it.
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                SetEditTextColor(item, editText);
                // Tagging the field with the item lets its click listener know which rate or
                // amount row was tapped.
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.HEADER)
            {
                // Plain section headers show the title upper-cased with the current culture.
                bool reused = false;
                // A null Title makes ToUpper throw, so header items must carry a title.
                view = GetView(convertView, parent, ViewTag.TagType.HEADER, Resource.Layout.list_item_section_header, out reused);
                ((TextView)view.FindViewById(Resource.Id.header_text)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.REQUIRED_FIELD_HINT)
            {
                // Reuses the HEADER type key, but the layout differs, and reuse is decided by
                // layout id, so header and hint rows never swap views.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.HEADER, Resource.Layout.list_item_required_hint, out reused);
                ((TextView)view.FindViewById(Resource.Id.header_text)).SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.HEADER_REPRESENTATION || item.Type == ViewTag.TagType.HEADER_ACCOUNTING || item.Type == ViewTag.TagType.HEADER_RECEIPIENT)
            {
                // Three header types that carry an icon share one layout.
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.HEADER_REPRESENTATION);
                types.Add(ViewTag.TagType.HEADER_ACCOUNTING);
                types.Add(ViewTag.TagType.HEADER_RECEIPIENT);
                bool reused = false;
                // Reuse depends only on the layout id, so any of the three header types can take
                // over another's recycled row.
                view = GetView(convertView, parent, types, Resource.Layout.list_item_header_with_icon, out reused);
                ((TextView)view.FindViewById(Resource.Id.header_text)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
                ImageView icon = (ImageView)view.FindViewById(Resource.Id.header_icon);
                // In read-only mode the icon is Invisible, not Gone, so it still takes space and
                // the title keeps its position.
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Invisible;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                    // The icon gets the item's listener with header=true, giving it the dark press
                    // background.
                    InitializeCallbacks(item, icon, true, false);
                }
                icon.SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                // The whole header row is wired too; in read-only mode InitializeCallbacks instead
                // clears its click listener and paints the plain dark header color.
                InitializeCallbacks(item, view, true, false);
            }
            else if (item.Type == ViewTag.TagType.HEADER_ATTACHMENTS)
            {
                bool reused = false;
                // Attachment headers reuse the icon header layout, keyed by their own type.
                view = GetView(convertView, parent, item.Type, Resource.Layout.list_item_header_with_icon, out reused);
                ((TextView)view.FindViewById(Resource.Id.header_text)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
                ImageView icon = (ImageView)view.FindViewById(Resource.Id.header_icon);
                // As for the other icon headers, read-only mode hides the icon without freeing its
                // space.
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Invisible;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                    InitializeCallbacks(item, icon, true, false);
                }
                // The row itself receives the header-style callbacks and background as well as the
                // icon.
                InitializeCallbacks(item, view, true, false);
            }
            else if (item.Type == ViewTag.TagType.HEADER3)
            {
                // Header3 rows show a title, a text and an icon loaded from a resource id on the
                // item.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.HEADER3, Resource.Layout.list_item_header3, out reused);
                ((TextView)view.FindViewById(Resource.Id.subject_title)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.subject_text)).SetText(item.StringValue, TextView.BufferType.Normal);
                ((ImageView)view.FindViewById(Resource.Id.subject_icon)).SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                // header=false gives the row the light press background rather than the dark
                // header one.
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.CREATE_STORE)
            {
                // Create store rows use the same binding as Header3 but their own layout.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CREATE_STORE, Resource.Layout.list_item_create_store, out reused);
                ((TextView)view.FindViewById(Resource.Id.subject_title)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.subject_text)).SetText(item.StringValue, TextView.BufferType.Normal);
                ((ImageView)view.FindViewById(Resource.Id.subject_icon)).SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                // The row is wired with the item's listener when editable, with the light press
                // background.
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.COST_CENTER)
            {
                // Cost center rows show CostCenter in the label view and Title in the value view.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.COST_CENTER, Resource.Layout.list_item_cost_center, out reused);
                TextView textView = (TextView)view.FindViewById(Resource.Id.cost_center_label);
                textView.SetText(item.CostCenter, TextView.BufferType.Normal);
                // A required hint appears on the label when StringValue or TagNames is empty, in
                // red if the item has a listener.
                SetHint(item, textView, "");
                // Only the label is clickable; the value view gets no listener.
                InitializeCallbacks(item, textView, false, false);
                textView = (TextView)view.FindViewById(Resource.Id.cost_center_value);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.REPRESENTATION || item.Type == ViewTag.TagType.ACCOUNTING)
            {
                // Representation and accounting share a layout with two icons, an edit icon and a
                // type icon.
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.REPRESENTATION);
                types.Add(ViewTag.TagType.ACCOUNTING);
                bool reused = false;
                view = GetView(convertView, parent, types, Resource.Layout.list_item_accounting, out reused);
                ((TextView)view.FindViewById(Resource.Id.accounting_title)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.accounting_text)).SetText(item.StringValue, TextView.BufferType.Normal);
                // The edit icon always gets the same row-edit bitmap.
                ImageView icon = view.FindViewById(Resource.Id.accounting_edit) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edit_row, 0, 0));
                // Read-only mode uses Gone, so the icon takes no space; editable mode shows it and
                // wires the item's listener.
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
                icon = view.FindViewById(Resource.Id.accounting_icon) as ImageView;
                // The accounting icon picks a dark or light drawable according to dark mode.
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.ic_accounting_dark : Resource.Drawable.ic_accounting, 0, 0));
                // The type icon follows the same read-only rule as the edit icon.
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
            }
            else if (item.Type == ViewTag.TagType.ATTACHMENT)
            {
                // Attachment rows combine a caption, an edit icon, a placeholder, a thumbnail and
                // a progress bar, with three image outcomes below.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ATTACHMENT, Resource.Layout.list_item_attachment, out reused);
                TextView textView = (TextView)view.FindViewById(Resource.Id.attachment_text);
                // An empty caption shows the add-attachment hint in red; the text is cleared
                // explicitly because a recycled row may still hold another attachment's caption.
                if (string.IsNullOrEmpty(item.StringValue))
                {
                    textView.Text = "";
                    textView.SetHint(Resource.String.hint_add_attachment);
                    textView.SetHintTextColor(Color.Red);
                }
                else
                {
                    textView.SetText(item.StringValue, TextView.BufferType.Normal);
                }
                // Only customer-created attachments get the colored, clickable caption; others are
                // black or white by dark mode and have their click listener removed.
                if (item.IsCustomerCreated)
                {
                    SetTextColor(item, textView);
                    InitializeCallbacks(item, textView, false, false);
                }
                else
                {
                    textView.SetTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
                    textView.SetOnClickListener(null);
                }
                ProgressBar progress = view.FindViewById(Resource.Id.row_progress) as ProgressBar;
                // The progress bar starts visible and is hidden once the image outcome is known.
                progress.Visibility = ViewStates.Visible;
                ImageView editIcon = view.FindViewById(Resource.Id.attachment_edit) as ImageView;
                editIcon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edit_row, 0, 0));
                // The edit icon is wired regardless of whether the attachment is customer-created;
                // only its visibility differs below.
                InitializeCallbacks(item, editIcon, false, false);
                ImageView placeholder = view.FindViewById(Resource.Id.attachment_placeholder) as ImageView;
                // Non-customer attachments show the system gallery icon as placeholder and hide
                // the edit icon; customer ones show the attachment placeholder image and the edit
                // icon.
                if (!item.IsCustomerCreated)
                {
                    placeholder.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                    editIcon.Visibility = ViewStates.Invisible;
                }
                else
                {
                    placeholder.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.attachment_placeholder_image, 0, 0));
                    editIcon.Visibility = ViewStates.Visible;
                }
                ImageView thumbnail = view.FindViewById(Resource.Id.attachment_thumbnail) as ImageView;
                // Image outcome: a cached bitmap is shown at once; otherwise a URL starts an async
                // download that receives the progress bar and placeholder; with neither, only the
                // placeholder shows.
                if (item.ImageViewBitmap != null)
                {
                    thumbnail.SetImageBitmap(item.ImageViewBitmap);
                    thumbnail.Visibility = ViewStates.Visible;
                    progress.Visibility = ViewStates.Invisible;
                    placeholder.Visibility = ViewStates.Invisible;
                }
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                {
                    // The 50 dp thumbnail size is converted to pixels and truncated to int for
                    // both size arguments of the download.
                    float size = ScreenMetrics.DpToPixels(50f, _context);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, thumbnail, true, progress, null, (int)size, (int)size, null, placeholder, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    thumbnail.Visibility = ViewStates.Invisible;
                    placeholder.Visibility = ViewStates.Visible;
                }
                // Thumbnail and placeholder use overridReadstatus=true, so opening an attachment
                // works even in read-only mode.
                InitializeCallbacks(item, thumbnail, false, true);
                InitializeCallbacks(item, placeholder, false, true);
            }
            else if (item.Type == ViewTag.TagType.REPRESENTATION_HEADER)
            {
                // Representation header rows show a title, a text with required-hint logic, and
                // edit and add icons.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.REPRESENTATION_HEADER, Resource.Layout.list_item_representation_header, out reused);
                TextView textView = (TextView)view.FindViewById(Resource.Id.representation_title);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(Resource.Id.representation_text);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                // With an empty text argument, SetHint shows the required hint when StringValue or
                // TagNames is empty.
                SetHint(item, textView, "");
                ImageView icon = view.FindViewById(Resource.Id.representation_edit) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edit_row, 0, 0));
                // In read-only mode the edit icon is Gone; otherwise it is shown and wired to the
                // item's listener.
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
                icon = view.FindViewById(Resource.Id.representation_add) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_add_row, 0, 0));
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
                icon.Visibility = ViewStates.Gone;
            }
            else if (item.Type == ViewTag.TagType.EXPENSE)
            {
                // Expense rows show title, subtitle, amount, a changed marker and a selection
                // radio button.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.EXPENSE, Resource.Layout.list_item_expense, out reused);
                (view.FindViewById(Resource.Id.row_text) as TextView).SetText(item.Title, TextView.BufferType.Normal);
                (view.FindViewById(Resource.Id.row_subtext) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
                view.FindViewById<TextView>(Resource.Id.expense_amount).SetText(item.Amount, TextView.BufferType.Normal);
                ImageView icon = view.FindViewById<ImageView>(Resource.Id.expense_changed_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, 0, 0));
                // The sync-changed icon uses Invisible, not Gone, so amounts line up whether or
                // not the marker shows.
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(Resource.Id.expense_status_icon);
                // The status icon is never shown on plain expense rows.
                icon.Visibility = ViewStates.Gone;
                RadioButton radio = view.FindViewById(Resource.Id.expense_radio) as RadioButton;
                // The radio mirrors item.IsSelected on every bind, so recycled rows do not keep a
                // previous item's selection.
                radio.Checked = item.IsSelected;
                // The radio gets the item's listener only when editable; read-only mode removes it
                // and sets a transparent background.
                InitializeCallbacks(item, radio, false, false);
            }
            else if (item.Type == ViewTag.TagType.ONGOING_EXPENSE || item.Type == ViewTag.TagType.ONGOING_EXPENSE_PICK)
            {
                // Ongoing expenses reuse the expense layout and key, so their rows are
                // interchangeable with plain expense rows.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.EXPENSE, Resource.Layout.list_item_expense, out reused);
                TextView textView = view.FindViewById(Resource.Id.row_text) as TextView;
                string typeName = "";
                // A category label is picked by VerificationType; subsistence allowance wording
                // depends on the booking country, and any type not listed leaves typeName empty.
                if (item.VerificationType == VerificationType.CAR_SPECIFICATION)
                    typeName = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_MILEAGE", null);
                else if (item.VerificationType == VerificationType.SUBSISTENCE_ALLOWANCE)
                    typeName = core.Utilities.GetStringByBookingCountry("CATEGORY_TYPE_NAME_SUBSISTENCE_ALLOWANCE");
                else if (item.VerificationType == VerificationType.FOOD_BENEFIT)
                    typeName = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_FOOD_BENEFIT", null);
                else if (item.VerificationType == VerificationType.FUEL_BENEFITS)
                    typeName = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_FUEL_BENEFIT", null);
                else if (item.VerificationType == VerificationType.UNKNOWN)
                    typeName = StringResourceAccessor.GetString("CATEGORY_TYPE_NAME_OTHER", null);

                string title = item.Title;
                // The label and title are joined with ": " only when both are non-empty, e.g.
                // "Mileage" and "Trip" give "Mileage: Trip", while an empty label gives just
                // "Trip"; a null title concatenates as empty text.
                title = typeName + (title != null && title.Length > 0 && typeName.Length > 0 ? ": " : "") + title;
                SpannableString spannable = new SpannableString(title);
                StyleSpan boldSpan = new StyleSpan(TypefaceStyle.Bold);
                // The bold span covers exactly the label's characters, e.g. indexes 0 to 7 of
                // "Mileage: Trip", leaving the title in normal weight.
                spannable.SetSpan(boldSpan, 0, typeName.Length, SpanTypes.ExclusiveExclusive);
                textView.SetText(spannable, TextView.BufferType.Normal);
                textView = view.FindViewById(Resource.Id.row_subtext) as TextView;
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = view.FindViewById<TextView>(Resource.Id.expense_amount);
                // Ongoing rows append TitleExtra after two spaces and use the item's TitleColor,
                // e.g. Amount "120.00" and TitleExtra "A" show "120.00  A"; pick rows show the
                // plain amount in the amount_text color.
                if (item.Type == ViewTag.TagType.ONGOING_EXPENSE)
                {
                    string amount = item.Amount + "  " + item.TitleExtra;
                    // The composed amount and title are written to the log on each bind.
                    core.Utilities.WriteLine("Setting amount {0} for {1}: ", new object[] { amount, item.Title });
                    textView.SetText(amount, TextView.BufferType.Normal);
                    textView.SetTextColor(item.TitleColor);
                }
                else
                {
                    textView.SetText(item.Amount, TextView.BufferType.Normal);
                    textView.SetTextColor(_context.ApplicationContext.Resources.GetColor(Resource.Color.amount_text));
                }
                ImageView icon = view.FindViewById<ImageView>(Resource.Id.expense_changed_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, 0, 0));
                // The changed marker follows IsChanged, hidden but still taking space when
                // unchanged.
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(Resource.Id.expense_category_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                ((FrameLayout.LayoutParams)icon.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5f, _context), 0, (int)ScreenMetrics.DpToPixels(5f, _context), 0);
                ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.expense_progress);
                // An image URL starts an async 60 by 60 download with the progress bar; without
                // one the progress is hidden and the default expense icon shown.
                if (item.ImageUrl != null)
                {
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 60, 60, null, null, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_expense_default, 0, 0));
                }
                (view.FindViewById(Resource.Id.expense_radio) as RadioButton).Visibility = ViewStates.Gone;
                icon = view.FindViewById<ImageView>(Resource.Id.expense_status_icon);
                // The status icon starts as the expense state drawable for the current theme;
                // ongoing rows may replace it below.
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.ic_expense_state_dark : Resource.Drawable.ic_expense_state, 0, 0));
                // For ongoing rows the status icon marks card payments and an extra icon shows the
                // store's logo; pick rows instead make the status icon a click target.
                if (item.Type == ViewTag.TagType.ONGOING_EXPENSE)
                {
                    // item.Tag must be a FeedItemTag for these icons; any other tag hides the
                    // status icon and the extra icon.
                    FeedItemTag feedTag = item.Tag as FeedItemTag;
                    if (feedTag != null)
                    {
                        // The card payment icon shows only when the record's receipt verification
                        // exists and has a CardTransaction.
                        if (feedTag.Record.ReceiptVerification != null && feedTag.Record.ReceiptVerification.CardTransaction != null)
                        {
                            icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.ic_card_payment_dark : Resource.Drawable.ic_card_payment, 0, 0));
                            icon.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            icon.Visibility = ViewStates.Gone;
                        }
                    }
                    else
                    {
                        icon.Visibility = ViewStates.Gone;
                    }
                    icon = view.FindViewById<ImageView>(Resource.Id.expense_extra_icon);
                    // The store icon download reuses the row's progress bar, shared with the
                    // category icon download.
                    if (feedTag != null && feedTag.Record.ReceiptVerification != null && !string.IsNullOrEmpty(feedTag.Record.ReceiptVerification.StoreIconUrl))
                    {
                        icon.Visibility = ViewStates.Visible;
                        Helpers.BeginDownloadingImageAsync(feedTag.Record.ReceiptVerification.StoreIconUrl, icon, true, progress, null, 60, 60, null, null, false);
                    }
                    else
                    {
                        icon.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    // Pick rows redraw the state icon only on recycled rows, since a fresh row
                    // already received it above.
                    if (reused)
                        icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.ic_expense_state_dark : Resource.Drawable.ic_expense_state, 0, 0));
                    // The status icon is the pick row's click target, tagged with the item so the
                    // listener knows which expense was chosen.
                    icon.SetOnClickListener(item.Listener);
                    icon.Tag = item;
                }
            }
            else if (item.Type == ViewTag.TagType.CARD_TRANSACTION)
            {
                // Card transaction rows use the expense layout with their own type key, showing
                // title, subtitle and amount.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CARD_TRANSACTION, Resource.Layout.list_item_expense, out reused);
                (view.FindViewById(Resource.Id.row_text) as TextView).SetText(item.Title, TextView.BufferType.Normal);
                (view.FindViewById(Resource.Id.row_subtext) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
                TextView amountView = view.FindViewById<TextView>(Resource.Id.expense_amount);
                amountView.SetText(item.Amount, TextView.BufferType.Normal);
                // The amount color always comes from the amount_text resource, unlike ongoing
                // expenses which use TitleColor.
                amountView.SetTextColor(_context.ApplicationContext.Resources.GetColor(Resource.Color.amount_text));
                ImageView icon = view.FindViewById<ImageView>(Resource.Id.expense_changed_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, 0, 0));
                // The changed marker shows only when IsChanged is true, otherwise it stays
                // invisible but keeps its space.
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                // The category icon gets the same 5 dp side margins as ongoing expenses, with the
                // same FrameLayout parent requirement.
                icon = view.FindViewById<ImageView>(Resource.Id.expense_category_icon);
                ((FrameLayout.LayoutParams)icon.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5f, _context), 0, (int)ScreenMetrics.DpToPixels(5f, _context), 0);
                ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.expense_progress);
                // Without an image URL the default card transaction icon is shown and the progress
                // bar hidden.
                if (item.ImageUrl != null)
                {
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 60, 60, null, null, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_card_transaction, 0, 0));
                }
                (view.FindViewById(Resource.Id.expense_radio) as RadioButton).Visibility = ViewStates.Gone;
                // Status icon and radio are both hidden for card transactions.
                icon = view.FindViewById<ImageView>(Resource.Id.expense_status_icon);
                icon.Visibility = ViewStates.Gone;
            }
            else if (item.Type == ViewTag.TagType.ONGOING_EXPENSE_HEADER || item.Type == ViewTag.TagType.GUESTS_HEADER)
            {
                // These headers are built in code on every call and never reuse convertView; the
                // new FrameLayout has no layout id set, so no later row reuses it either.
                FrameLayout header = new FrameLayout(_context.ApplicationContext);
                // Header height is 35 dp, converted to pixels and truncated, matching the parent's
                // width.
                AbsListView.LayoutParams headerParams = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(35f, _context));
                header.SetBackgroundColor(_context.ApplicationContext.Resources.GetColor(Resource.Color.list_header_background));
                header.LayoutParameters = headerParams;
                TextView headerText = new TextView(_context.ApplicationContext);
                if (Helpers.IsDarkMode())
                    headerText.SetTextColor(Helpers.IsDarkMode() ? Color.White : Color.Black);
                // The header text is the item's StringValue upper-cased and turned into a styled
                // span by Helpers.ToSpannableString with the activity's assets; a null StringValue
                // throws.
                headerText.TextFormatted = Helpers.ToSpannableString(item.StringValue.ToUpper(), _context.Assets, "H");
                FrameLayout.LayoutParams textParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                // The text is centered in the header frame.
                textParams.Gravity = GravityFlags.Center;
                headerText.LayoutParameters = textParams;
                header.AddView(headerText);
                // Guest headers add a 25 dp square add icon at the right edge, vertically
                // centered, with a 10 dp right margin.
                if (item.Type == ViewTag.TagType.GUESTS_HEADER)
                {
                    ImageView addIcon = new ImageView(_context);
                    addIcon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_add_row, 0, 0));
                    FrameLayout.LayoutParams iconParams = new FrameLayout.LayoutParams((int)ScreenMetrics.DpToPixels(25f, _context), (int)ScreenMetrics.DpToPixels(25f, _context));
                    iconParams.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;
                    iconParams.SetMargins(0, 0, (int)ScreenMetrics.DpToPixels(10f, _context), 0);
                    addIcon.LayoutParameters = iconParams;
                    header.AddView(addIcon);
                    // Read-only mode hides the icon without freeing its space; InitializeCallbacks
                    // then also removes its click listener.
                    if (_readOnly)
                        addIcon.Visibility = ViewStates.Invisible;
                    else
                        addIcon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, addIcon, false, false);
                }
                // The built frame is returned and, as with all other rows, receives the item as
                // its tag.
                view = header;
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_NOT_SENT)
            {
                // The three organisation expense types share list_item_org_expenses and identical
                // binding through SetupOrgExpenseView.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_NOT_SENT, Resource.Layout.list_item_org_expenses, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_PAID)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_PAID, Resource.Layout.list_item_org_expenses, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_SENT)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_SENT, Resource.Layout.list_item_org_expenses, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_ONGOING_ACTIVITIES)
            {
                bool reused = false;
                // Ongoing activity rows show title, text, a formatted date, a changed marker and a
                // status image.
                view = GetView(convertView, parent, ViewTag.TagType.ORG_ONGOING_ACTIVITIES, Resource.Layout.list_item_ongoing_activities, out reused);
                view.FindViewById<TextView>(Resource.Id.ongoing_title).SetText(item.Title, TextView.BufferType.Normal);
                // Rows of this type must carry a Datetime: the date line after this reads
                // Datetime.Value, which throws InvalidOperationException when empty, and formats
                // it with the current person's preferences.
                view.FindViewById<TextView>(Resource.Id.ongoing_text).SetText(item.StringValue, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.ongoing_date)).SetText(Helpers.FormatDateTime(item.Datetime.Value, CoreFacade.Instance.Person.Preferences), TextView.BufferType.Normal);
                ProgressBar progress = view.FindViewById(Resource.Id.row_progress) as ProgressBar;
                // The progress bar is made visible on every bind and the download, when started,
                // is given it to manage.
                progress.Visibility = ViewStates.Visible;
                ImageView icon = view.FindViewById<ImageView>(Resource.Id.changed_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, 0, 0));
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(Resource.Id.ongoing_status_icon);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                // With an image URL the gallery placeholder is cleared first so the icon stays
                // empty until the download finishes; without one the placeholder remains.
                if (item.ImageUrl != null)
                {
                    icon.SetImageBitmap(null);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 0, 0, null, null, false);
                }
            }
            else if (item.Type == ViewTag.TagType.ORG_FEEDITEM)
            {
                // Plain organisation feed rows show only a title and a preformatted date string.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_FEEDITEM, Resource.Layout.list_item_org_feed, out reused);
                view.FindViewById<TextView>(Resource.Id.org_feed_title).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.feed_date)).SetText(item.DateTimeString, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.ORG_FEEDITEM_PIC)
            {
                bool reused = false;
                // Picture feed rows show the default image at once and then download the real one
                // at 45 dp square.
                view = GetView(convertView, parent, ViewTag.TagType.ORG_FEEDITEM_PIC, Resource.Layout.list_item_org_feed_pic, out reused);
                ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.row_progress);
                ImageView picture = view.FindViewById<ImageView>(Resource.Id.feed_picture);
                picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                float size = ScreenMetrics.DpToPixels(45f, _context);
                Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
                view.FindViewById<TextView>(Resource.Id.org_feed_title).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(Resource.Id.feed_date)).SetText(item.DateTimeString, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.FIRSTPAGE_FEEDITEM)
            {
                bool reused = false;
                // First-page feed rows put StringValue in the title view and Title in the text
                // view.
                view = GetView(convertView, parent, ViewTag.TagType.FIRSTPAGE_FEEDITEM, Resource.Layout.list_item_firstpage_feed, out reused);
                TextView textView = view.FindViewById<TextView>(Resource.Id.feed_title);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(Resource.Id.feed_date);
                // The date view is made visible before the check because a recycled row may have
                // had it set Gone for an item without a date.
                textView.Visibility = ViewStates.Visible;
                if (item.DateTimeString != null)
                    textView.SetText(item.DateTimeString, TextView.BufferType.Normal);
                else
                    textView.Visibility = ViewStates.Gone;
                textView = view.FindViewById<TextView>(Resource.Id.feed_text);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.FIRSTPAGE_FEEDITEM_PIC)
            {
                // The picture variant starts from the system gallery icon and downloads the item
                // image at 45 dp square.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.FIRSTPAGE_FEEDITEM_PIC, Resource.Layout.list_item_firstpage_feed_pic, out reused);
                ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.row_progress);
                ImageView picture = view.FindViewById<ImageView>(Resource.Id.feed_picture);
                picture.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                float size = ScreenMetrics.DpToPixels(45f, _context);
                Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
                TextView textView = view.FindViewById<TextView>(Resource.Id.feed_title);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(Resource.Id.feed_date);
                // As in the plain variant, visibility is restored before deciding whether to hide
                // the date.
                textView.Visibility = ViewStates.Visible;
                if (item.DateTimeString != null)
                    textView.SetText(item.DateTimeString, TextView.BufferType.Normal);
                else
                    textView.Visibility = ViewStates.Gone;
                textView = view.FindViewById<TextView>(Resource.Id.feed_text);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.RECEIPIENT)
            {
                // Recipient rows wire the name text and two icons to the same item listener.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.RECEIPIENT, Resource.Layout.list_item_recipient, out reused);
                TextView textView = view.FindViewById<TextView>(Resource.Id.recipient_text);
                textView.Text = item.Title;
                InitializeCallbacks(item, textView, false, false);
                // Tags are set again after InitializeCallbacks because it sets them only when the
                // item has a listener.
                textView.Tag = item;
                SetHint(item, textView, "");
                // Text color is applied after the required hint so it follows read-only mode and
                // the presence of a listener.
                SetTextColor(item, textView);
                ImageView icon = view.FindViewById<ImageView>(Resource.Id.recipient_edit);
                InitializeCallbacks(item, icon, false, false);
                icon.Tag = item;
                icon = view.FindViewById<ImageView>(Resource.Id.people_icon);
                InitializeCallbacks(item, icon, false, false);
                icon.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.ORG_PROPERTY)
            {
                // Organisation property rows show a title and, when available, a 60 dp picture.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_PROPERTY, Resource.Layout.list_item_org_property, out reused);
                TextView textView = view.FindViewById<TextView>(Resource.Id.org_title);
                textView.Text = item.Title;
                textView.Tag = item;
                InitializeCallbacks(item, textView, false, false);
                ImageView picture = view.FindViewById<ImageView>(Resource.Id.org_picture);
                // The default image is shown first so a recycled row never displays another
                // organisation's picture while downloading.
                picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.row_progress);
                // Without a URL the picture is Gone and the progress hidden, so the title takes
                // the full row.
                if (item.ImageUrl != null && item.ImageUrl.Length > 0)
                {
                    picture.Visibility = ViewStates.Visible;
                    float size = ScreenMetrics.DpToPixels(60f, _context);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    picture.Visibility = ViewStates.Gone;
                }
            }
            else if (item.Type == ViewTag.TagType.ACCOUNT_HEADER_PROFILE_PICTURE)
            {
                // Profile header rows show the app's cached profile picture, else download the
                // item URL, else show the standard picture.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACCOUNT_HEADER_PROFILE_PICTURE, Resource.Layout.list_item_account_header_profile, out reused);
                ImageView picture = view.FindViewById<ImageView>(Resource.Id.profile_picture);
                if (_app.ProfilePicture != null)
                    picture.SetImageBitmap(_app.ProfilePicture);
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, null, null, 0, 0, null, null, false);
                else
                    picture.SetImageBitmap(_app.StandardProfilePicture);
                picture = view.FindViewById<ImageView>(Resource.Id.profile_edit);
                // The edit overlay is hidden in read-only mode but keeps its space.
                if (_readOnly)
                    picture.Visibility = ViewStates.Invisible;
                else
                    picture.Visibility = ViewStates.Visible;
                InitializeCallbacks(item, picture, false, false);
                view.FindViewById<TextView>(Resource.Id.profile_title).SetText(item.Title, TextView.BufferType.Normal);
                // Both the edit overlay and the whole row receive the item's listener when
                // editable.
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.ACCOUNT_HEADER_BG_PICTURE)
            {
                // Background header rows follow the same three-way picture choice using the large
                // background picture and standard background.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACCOUNT_HEADER_BG_PICTURE, Resource.Layout.list_item_account_header_bg, out reused);
                ImageView picture = view.FindViewById<ImageView>(Resource.Id.header_bg_picture);
                if (_app.ProfileBackgroundPictureLarge != null)
                    picture.SetImageBitmap(_app.ProfileBackgroundPictureLarge);
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, null, null, 0, 0, null, null, false);
                else
                    picture.SetImageBitmap(_app.StandardBackgroundPicture);
                picture = view.FindViewById<ImageView>(Resource.Id.header_bg_edit);
                if (_readOnly)
                    picture.Visibility = ViewStates.Invisible;
                else
                    picture.Visibility = ViewStates.Visible;
                // The edit icon is wired to the item's listener, or stripped of it in read-only
                // mode.
                InitializeCallbacks(item, picture, false, false);
                view.FindViewById<TextView>(Resource.Id.header_bg_title).SetText(item.Title, TextView.BufferType.Normal);
                // The whole row is made clickable too, with the light press background when
                // editable.
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.CALCULATE_TAX || item.Type == ViewTag.TagType.LIQUOR_INCLUDED_SWITCH)
            {
                // Tax and liquor rows share the switch layout and the CALCULATE_TAX key, so their
                // rows are interchangeable.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CALCULATE_TAX, Resource.Layout.list_item_switch, out reused);
                TextView textView = view.FindViewById<TextView>(Resource.Id.switch_text);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                // Liquor switches keep the layout's text color at 16 sp; the tax switch uses the
                // accent or theme color at 18 sp.
                if (item.Type != ViewTag.TagType.LIQUOR_INCLUDED_SWITCH)
                {
                    SetTextColor(item, textView);
                    textView.SetTextSize(ComplexUnitType.Sp, 18f);
                }
                else
                {
                    textView.SetTextSize(ComplexUnitType.Sp, 16f);
                }
                Switch toggle = view.FindViewById<Switch>(Resource.Id.switch_toggle);
                // Liquor shows YES and NO on the switch, tax shows ON and OFF.
                if (item.Type == ViewTag.TagType.LIQUOR_INCLUDED_SWITCH)
                {
                    toggle.TextOff = StringResourceAccessor.GetString("NO", null);
                    toggle.TextOn = StringResourceAccessor.GetString("YES", null);
                }
                else
                {
                    toggle.TextOff = StringResourceAccessor.GetString("OFF", null);
                    toggle.TextOn = StringResourceAccessor.GetString("ON", null);
                }
                // A switch tag is created only for a fresh switch, holding the type and whether
                // the switch's current state equals item.IsSelected; a recycled switch keeps the
                // tag made when it was first bound.
                if (toggle.Tag == null)
                {
                    ViewTag switchTag = new ViewTag();
                    switchTag.Type = item.Type;
                    switchTag.IsChanged = toggle.Checked == item.IsSelected;
                    toggle.Tag = switchTag;
                }
                // The listener is attached before Checked is set, so setting Checked fires it
                // whenever the recycled switch's state differs from item.IsSelected.
                toggle.SetOnCheckedChangeListener(item.OnCheckedChangeListener);
                toggle.Checked = item.IsSelected;
                // Read-only mode disables the switch; editable mode re-enables it, since a
                // recycled switch may have been disabled.
                if (_readOnly)
                    toggle.Enabled = false;
                else
                    toggle.Enabled = true;
            }
            else if (item.Type == ViewTag.TagType.USE_OLD_CAMERA_PROP || item.Type == ViewTag.TagType.DISABLE_OCR || item.Type == ViewTag.TagType.SHOW_CAMERA_ON_NEW_EXPENSE)
            {
                // Camera and OCR preference switches are keyed by their own type but share the
                // switch layout.
                bool reused = false;
                view = GetView(convertView, parent, item.Type, Resource.Layout.list_item_switch, out reused);
                TextView textView = view.FindViewById<TextView>(Resource.Id.switch_text);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                SetTextColor(item, textView);
                textView.SetTextSize(ComplexUnitType.Sp, 18f);
                Switch toggle = view.FindViewById<Switch>(Resource.Id.switch_toggle);
                // These preferences always show YES and NO.
                toggle.TextOff = StringResourceAccessor.GetString("NO", null);
                toggle.TextOn = StringResourceAccessor.GetString("YES", null);
                // As above, the switch tag is made only once per switch view and survives
                // recycling.
                if (toggle.Tag == null)
                {
                    ViewTag switchTag = new ViewTag();
                    switchTag.Type = item.Type;
                    switchTag.IsChanged = toggle.Checked == item.IsSelected;
                    toggle.Tag = switchTag;
                }
                // Listener before Checked again means binding can fire the listener when the
                // recycled state differs.
                toggle.SetOnCheckedChangeListener(item.OnCheckedChangeListener);
                toggle.Checked = item.IsSelected;
                if (_readOnly)
                    toggle.Enabled = false;
                else
                    toggle.Enabled = true;
            }
            else if (item.Type == ViewTag.TagType.NEW_ACTIVITY_FEEDITEM)
            {
                // New activity rows show only their title.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.NEW_ACTIVITY_FEEDITEM, Resource.Layout.list_item_new_activity_feed, out reused);
                view.FindViewById<TextView>(Resource.Id.new_activity_text).SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.ACTIVITY_FEEDITEM)
            {
                // Activity feed rows show title, text, date, a changed marker and either an add
                // button or a brand image.
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACTIVITY_FEEDITEM, Resource.Layout.list_item_activity_feed, out reused);
                view.FindViewById<TextView>(Resource.Id.activity_feed_title).SetText(item.Title, TextView.BufferType.Normal);
                view.FindViewById<TextView>(Resource.Id.activity_feed_text).SetText(item.StringValue, TextView.BufferType.Normal);
                view.FindViewById<TextView>(Resource.Id.activity_feed_date).SetText(item.DateTimeString, TextView.BufferType.Normal);
                ImageView changedIcon = view.FindViewById<ImageView>(Resource.Id.changed_icon);
                // The changed icon is loaded at 20 dp, converted to pixels, for both dimensions.
                int iconSize = (int)ScreenMetrics.DpToPixels(20f, _context);
                changedIcon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.sync_changed, iconSize, iconSize));
                if (!item.IsChanged)
                    changedIcon.Visibility = ViewStates.Invisible;
                else
                    changedIcon.Visibility = ViewStates.Visible;
                ImageView brandImage = view.FindViewById<ImageView>(Resource.Id.brand_image);
                FloatingActionButton addButton = view.FindViewById<FloatingActionButton>(Resource.Id.activity_feed_add);
                // Elevation and translation Z exist only from Lollipop on, so they are skipped on
                // older devices.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    addButton.Elevation = 10f;
                    addButton.TranslationZ = 12f;
                }
                // item.Tag must be an ExpenseReport here, or the cast throws; paid reports hide
                // the add button entirely.
                if (((ExpenseReport)item.Tag).Status == StatusType.PAID)
                {
                    addButton.Visibility = ViewStates.Gone;
                }
                else if (item.Listener != null || !string.IsNullOrEmpty(item.ImageUrl))
                {
                    brandImage.Visibility = ViewStates.Gone;
                    addButton.Show();
                    // With no image URL the add button is shown and branded for the current
                    // Organization; with a URL the brand image replaces the hidden button and is
                    // downloaded.
                    if (string.IsNullOrEmpty(item.ImageUrl))
                    {
                        addButton.Focusable = false;
                        Helpers.SetupBranding(addButton, Organization);
                    }
                    else
                    {
                        brandImage.Visibility = ViewStates.Visible;
                        addButton.Hide();
                        Helpers.BeginDownloadingImageAsync(item.ImageUrl, brandImage, true, null, null, 0, 0, null, null, false);
                    }
                    // The add button is wired with overridReadstatus=true, so it stays clickable
                    // even in read-only mode.
                    InitializeCallbacks(item, addButton, false, true);
                }
                else
                {
                    // Without a listener or image the button is still shown, but gets no listener
                    // from this branch.
                    addButton.Show();
                    brandImage.Visibility = ViewStates.Gone;
                }
            }

            // The row's own tag is the bound item; OnClick and list click handling read it from
            // here.
            view.Tag = item;
            return view;
        }

        /// <summary>
        /// Fills an organisation expense row: title and text, the default image while a 60 dp
        /// download runs, and the item's listener on the picture.
        /// </summary>
        private void SetupOrgExpenseView(View view, ViewTag item)
        {
            (view.FindViewById(Resource.Id.org_title) as TextView).SetText(item.Title, TextView.BufferType.Normal);
            (view.FindViewById(Resource.Id.org_text) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
            ImageView picture = view.FindViewById<ImageView>(Resource.Id.org_picture);
            picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
            ProgressBar progress = view.FindViewById<ProgressBar>(Resource.Id.row_progress);
            float size = ScreenMetrics.DpToPixels(60f, _context);
            // The download receives the row's progress bar and the pixel size from 60 dp for both
            // dimensions.
            Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
            InitializeCallbacks(item, picture, false, false);
        }

        /// <summary>
        /// With no text, sets the required hint when StringValue is empty, or else when TagNames is
        /// empty, coloring it red only if the item has a listener; with text, shows that text as a
        /// gray hint.
        /// </summary>
        private static void SetHint(ViewTag item, TextView tv, string text = "")
        {
            if (string.IsNullOrEmpty(text))
            {
                // E.g. StringValue "" gives the required hint; StringValue "abc" with TagNames
                // null also gives it, though the hint is hidden behind the text.
                if (item.StringValue == null || item.StringValue.Length == 0)
                {
                    tv.SetHint(Resource.String.hint_required);
                    // Without a listener the hint keeps its current color, so read-only rows do
                    // not flag missing values in red.
                    if (item.Listener != null)
                        tv.SetHintTextColor(Color.Red);
                }
                else if (item.TagNames == null || item.TagNames.Length == 0)
                {
                    tv.SetHint(Resource.String.hint_required);
                    if (item.Listener != null)
                        tv.SetHintTextColor(Color.Red);
                }
            }
            else
            {
                // A caller-supplied hint always uses gray, whatever the item holds.
                tv.Hint = text;
                tv.SetHintTextColor(Color.Gray);
            }
        }

        /// <summary>
        /// Same decision as the first overload, but every hint uses the given color and an empty
        /// StringValue returns before TagNames is checked.
        /// </summary>
        private static void SetHint(ViewTag item, TextView tv, string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (item.StringValue == null || item.StringValue.Length == 0)
                {
                    tv.SetHint(Resource.String.hint_required);
                    tv.SetHintTextColor(color);
                    return;
                }
                if (item.TagNames == null || item.TagNames.Length == 0)
                {
                    tv.SetHint(Resource.String.hint_required);
                    tv.SetHintTextColor(color);
                }
            }
            else
            {
                tv.Hint = text;
                tv.SetHintTextColor(color);
            }
        }

        /// <summary>
        /// Compares the nullable Datetime with DateTime.MinValue; a null value is not equal, so
        /// only an explicit MinValue produces the red required hint.
        /// </summary>
        private static void SetHintDateTime(ViewTag item, TextView tv)
        {
            if (item.Datetime == System.DateTime.MinValue)
            {
                tv.SetHint(Resource.String.hint_required);
                tv.SetHintTextColor(Color.Red);
            }
        }

        /// <summary>
        /// Editable rows with a listener use the organisation accent color, or the app color when
        /// none is set; everything else is black or white by dark mode.
        /// </summary>
        private void SetTextColor(ViewTag item, TextView tv)
        {
            if (!_readOnly && item.Listener != null)
            {
                if (Organization != null && Organization.AccentColor != null)
                {
                    // Color.ParseColor throws on an unrecognised color string; the catch leaves
                    // the view's previous colors in place.
                    try
                    {
                        tv.SetTextColor(Color.ParseColor(Organization.AccentColor));
                        tv.SetHintTextColor(Color.ParseColor(Organization.AccentColor));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // The app's own color applies when no organisation or accent color exists.
                    tv.SetTextColor(_app.ApplicationColor);
                    tv.SetHintTextColor(_app.ApplicationColor);
                }
            }
            else
            {
                // Text and hint get the same neutral color, so read-only hints are not
                // highlighted.
                tv.SetTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
                tv.SetHintTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
            }
        }

        /// <summary>
        /// A field is enabled only when the adapter is editable and the item has either a click
        /// listener or a text watcher.
        /// </summary>
        private void SetEditTextEnableStatus(EditText et, ViewTag item)
        {
            if (_readOnly)
            {
                et.Enabled = false;
                return;
            }
            // E.g. an editable adapter with an item that has only a TextWatcher gives Enabled
            // true; neither gives false.
            if (item.Listener == null && item.TextWatcher == null)
            {
                et.Enabled = false;
                return;
            }
            et.Enabled = true;
        }

        /// <summary>
        /// Same color rule as SetTextColor, except a TextWatcher alone also counts as editable.
        /// </summary>
        private void SetEditTextColor(ViewTag item, EditText et)
        {
            if (!_readOnly && (item.Listener != null || item.TextWatcher != null))
            {
                if (Organization != null && Organization.AccentColor != null)
                {
                    // A malformed accent string is ignored and the field keeps its earlier colors.
                    try
                    {
                        et.SetTextColor(Color.ParseColor(Organization.AccentColor));
                        et.SetHintTextColor(Color.ParseColor(Organization.AccentColor));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    et.SetTextColor(_app.ApplicationColor);
                    et.SetHintTextColor(_app.ApplicationColor);
                }
            }
            else
            {
                et.SetTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
                et.SetHintTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
            }
        }

        /// <summary>
        /// Returns true only when a listener was attached; items without a Listener are left
        /// untouched, including the view's tag.
        /// </summary>
        private bool InitializeCallbacks(ViewTag item, View v, bool header = false, bool overridReadstatus = false)
        {
            bool initialized = false;
            if (item.Listener != null)
            {
                // overridReadstatus lets rows such as attachments and password links stay
                // clickable in read-only mode.
                if (!_readOnly || overridReadstatus)
                {
                    v.SetOnClickListener(item.Listener);
                    // Non-header views get the light press background, headers the dark one with
                    // its dark default.
                    v.SetBackgroundDrawable(!header ? GetStateListDrawable() : GetDarkStateListDrawable());
                    TextView tv = v as TextView;
                    if (tv != null)
                    {
                        // Only text views are recolored; image views keep their bitmaps as they
                        // are.
                        if (Organization != null && Organization.AccentColor != null)
                        {
                            try
                            {
                                // A malformed accent string leaves the text color unchanged.
                                tv.SetTextColor(Color.ParseColor(Organization.AccentColor));
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            tv.SetTextColor(_app.ApplicationColor);
                        }
                    }
                    initialized = true;
                }
                else
                {
                    // In read-only mode the listener is removed and the background reset, so a
                    // recycled view cannot still react to taps.
                    v.SetOnClickListener(null);
                    if (!header)
                        v.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                    else
                        v.SetBackgroundDrawable(new ColorDrawable(_context.Resources.GetColor(Resource.Color.selected_background_dark)));
                    TextView tv = v as TextView;
                    if (tv != null)
                        tv.SetTextColor(_context.Resources.GetColor(Resource.Color.selectable_text));
                }
                // The tag is set in both modes, so listeners and later binds can find the item.
                v.Tag = item;
            }
            return initialized;
        }

        /// <summary>
        /// Reuses convertView only when its Id equals the layout resource id; otherwise inflates
        /// the layout into parent's layout params without attaching it and stamps the id, with
        /// reusedView reporting which happened.
        /// </summary>
        protected View GetView(View convertView, ViewGroup parent, ViewTag.TagType type, int resid, out bool reusedView)
        {
            View view = null;
            reusedView = false;
            // E.g. convertView inflated from list_item_float_edit has that id, so it is reused for
            // any type using that layout; a header row's view is not and a new one is inflated.
            if (convertView != null && convertView.Id == resid)
            {
                view = convertView;
                reusedView = true;
            }
            else
            {
                // attachToRoot false: the ListView attaches returned rows itself.
                view = _context.LayoutInflater.Inflate(resid, parent, false);
                // The row's Id is overwritten with the layout id, replacing any id given to the
                // root in XML, so later reuse checks can match it.
                view.Id = resid;
            }
            return view;
        }

        /// <summary>
        /// Set-taking overload with the same logic: reuse is decided by layout id alone.
        /// </summary>
        protected View GetView(View convertView, ViewGroup parent, HashSet<ViewTag.TagType> types, int resid, out bool reusedView)
        {
            View view = null;
            reusedView = false;
            if (convertView != null && convertView.Id == resid)
            {
                view = convertView;
                reusedView = true;
            }
            else
            {
                view = _context.LayoutInflater.Inflate(resid, parent, false);
                view.Id = resid;
            }
            return view;
        }

        /// <summary>
		/// Gets color used in selected state.
		/// </summary>
		protected static readonly Android.Graphics.Color _selected_color = new Android.Graphics.Color(211, 211, 211);
        /// <summary>
		/// Gets a darker color used in selected state.
		/// </summary>
		protected static readonly Android.Graphics.Color _dark_selected_color = new Android.Graphics.Color(195, 195, 195);
        /// <summary>
        /// Static, so one value is shared by every adapter instance and changed through
        /// LVIStoreHeaderView.
        /// </summary>
        protected static int _lvi_store_header_view = Resource.Layout.list_item_store_header;
        /// <summary>
        /// Starts at -1 from the constructor; the touch callbacks in this class do not change it.
        /// </summary>
        public int OnTouchPosition { get; set; }

		/// <summary>
		/// ColorDrawable used in selected state.
		/// </summary>
		protected ColorDrawable _selectedColorDrawable = new ColorDrawable(_selected_color);
        /// <summary>
		/// Gets a darker ColorDrawable used in selected state.
		/// </summary>
		protected ColorDrawable _darkSelectedColorDrawable = new ColorDrawable(_dark_selected_color);

  		
        /// <summary>
        /// ColorDrawable used in unselected state.
        /// </summary>
        protected ColorDrawable _transparentColorDrawable = new ColorDrawable(Color.Transparent);

        /// <summary>
        /// Gets or sets whether we are in "edit select mode", wherein multiple rows can be marked for deletion. 
        /// </summary>
        public bool InActionMode
        {
            get
            {
                // A plain flag; nothing in the binding code reads it.
                return _inActionMode;
            }
            set
            {
                _inActionMode = value;
            }
        }

        /// <summary>
        /// Cache of selected row numbers which we support and is also files in iOS.
        /// </summary>
        public HashSet<int> SelectedRows 
        {
            get
            {
                // Null until a caller assigns a set; the adapter never creates one.
                return this._selectedRows;
            }
            set
            {
                this._selectedRows = value;
            }
        }

        public bool SupportSelection
        {
            get
            {
                // Gates store selection in OnClick: when false, store rows are not highlighted and
                // SelectedStore is not updated.
                return this._supportSelection;
            }
            set
            {
                this._supportSelection = value;
            }
        }

        public static int LVIStoreHeaderView
        {
            get
            {
                // Setting this changes the store header layout id for all adapter instances at
                // once.
                return _lvi_store_header_view;
            }
            set
            {
                _lvi_store_header_view = value;
            }
        }

        /// <summary>
        /// The activity owner.
        /// </summary>
        protected Activity _context;
		/// <summary>
		/// The list to show in the ListView.
		/// </summary>
		protected IList<ViewTag> _listview_items = new List<ViewTag>();
		/// <summary>
		/// List matching ListView search criteria.
		/// </summary>
		protected IList<ViewTag> _match_list = new List<ViewTag>();
		/// <summary>
		/// StatelistDrawable used in Selected State.
		/// </summary>
		protected StateListDrawable _selector_states;
		/// <summary>
		/// The readonly status.
		/// </summary>
		protected bool _readOnly = true;
		/// <summary>
		/// The currently cached receipt thumbnail, used in preventing flickering.
		/// </summary>
		protected Bitmap _receipt_thumbnail;
		/// <summary>
		/// StoreId of currently selected store.
		/// </summary>
		protected string _selected_store;
		/// <summary>
		/// A reference to the previously selected view, used to paint the background of the selected view.
		/// </summary>
		protected View _prev_sel_view;
		/// <summary>
		/// The default image resource id to use when no target image exists.
		/// </summary>
		protected int _default_image_resid = Android.Resource.Drawable.IcMenuGallery;
		/// <summary>
		/// The default image resource id to use for store images.
		/// </summary>
		protected int _default_store_image_resid = Resource.Drawable.store_default_image;
		/// <summary>
		/// Contains <see cref="WindowManager.DefaultDisplay"/>.
		/// </summary>
		protected Android.Views.Display _display;
		/// <summary>
		/// True is ListView supports selection, false if it doesn't.
		/// </summary>
        protected bool _supportSelection;
        /// <summary>
        /// Cache of selected row numbers which we support and is also files in iOS.
        /// </summary>
        protected HashSet<int> _selectedRows;
        /// <summary>
        /// Indicates whether we are in "edit select mode", wherein multiple rows can be marked for deletion. 
        /// </summary>
        protected bool _inActionMode;
        /// <summary>
        /// Our application.
        /// </summary>
        protected Application _app;
    }
}

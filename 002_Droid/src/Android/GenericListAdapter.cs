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
            _context = context;
            _listview_items = content;
            _match_list = content;
            _readOnly = readOnly;
            _app = (Application)context.ApplicationContext;
            _display = _context.WindowManager.DefaultDisplay;
            this.OnTouchPosition = -1;
		}

        ~GenericListAdapter()
        {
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
			get
			{
				return _selected_store;
			}
			set
			{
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
            get { return _match_list; }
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
				return _listview_items;
			}
			set
			{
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

        

        private StateListDrawable GetStateListDrawable()
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] {Android.Resource.Attribute.StatePressed }, this._selectedColorDrawable);
            return ret;
        }

        private StateListDrawable GetStateListDrawable(Drawable drawableDefault)
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._selectedColorDrawable);
            ret.AddState(new int[] { }, drawableDefault);
            return ret;
        }

        private StateListDrawable GetTransparentStateListDrawable()
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._transparentColorDrawable);
            return ret;
        }
        
        private StateListDrawable GetTransparentStateListDrawable(Drawable drawableDefault)
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._transparentColorDrawable);
            ret.AddState(new int[] { }, drawableDefault);
            return ret;
        }

        private StateListDrawable GetDarkStateListDrawable()
        {
            var ret = new StateListDrawable();
            ret.AddState(new int[] { Android.Resource.Attribute.StatePressed }, this._darkSelectedColorDrawable);
            ret.AddState(new int[] { }, new ColorDrawable(_context.Resources.GetColor(2131099764)));
            return ret;
        }


        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; }
        }

        public override ViewTag this[int position]
        {
            get { return _match_list[position]; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }
        public override int Count
        {
            get
            {
				if (_match_list == null)
                    return 0;
                return _match_list.Count;
            }
        }


        public void OnClick(View v)
        {
            
            if((v.Tag as ViewTag).View != null)
            {
                TorrolixView fview = (v.Tag as ViewTag).View;
                if (fview.SupportSelection())
                {
                    View fv = fview.CurrentView;
                    if (!(fv.Equals(_prev_sel_view)))
                    {
                        fv.SetBackgroundColor(Android.Graphics.Color.LightGray);
                        if (_prev_sel_view != null)
                            _prev_sel_view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                    }
                    _prev_sel_view = fv;
                    return;
                }
            }
            else
            {
                ViewTag item = v.Tag as ViewTag;
                if (item != null)
                {
                    if (item.Type == ViewTag.TagType.SELECT_STORE_VIEW && _supportSelection)
                    {
                        _selected_store = item.StoreId;

                        if (!(v.Equals(_prev_sel_view)))
                        {
                            v.SetBackgroundColor(Android.Graphics.Color.LightGray);
                            if (_prev_sel_view != null)
                                _prev_sel_view.SetBackgroundColor(Android.Graphics.Color.Transparent);
                        }
                        _prev_sel_view = v;
                    }
                }
            }
            
        }

        public override void NotifyDataSetChanged()
        {
			base.NotifyDataSetChanged();
        }

        public void OnTouchUp(int position, EditText view)
        {
        }

        public void OnTouchDown(int position, EditText view)
        {
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewTag item = _match_list[position];
            View view = null;

            if (item.Type == ViewTag.TagType.COMMENT || item.Type == ViewTag.TagType.PERSON_FIRST_NAME || item.Type == ViewTag.TagType.PERSON_LAST_NAME || item.Type == ViewTag.TagType.PERSON_PASSWORD || item.Type == ViewTag.TagType.PERSON_CONFIRM_PASSWORD)
            {
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.COMMENT);
                types.Add(ViewTag.TagType.PERSON_FIRST_NAME);
                types.Add(ViewTag.TagType.PERSON_LAST_NAME);
                types.Add(ViewTag.TagType.PERSON_PASSWORD);
                types.Add(ViewTag.TagType.PERSON_CONFIRM_PASSWORD);
                bool reused = false;
                view = GetView(convertView, parent, types, 2131492955, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                floatLabel.SetHint(item.Title);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.NOTES || item.Type == ViewTag.TagType.STORE_NAME_SINGLE_LINE || item.Type == ViewTag.TagType.STORE_ORG_NUMBER || item.Type == ViewTag.TagType.STORE_STREET || item.Type == ViewTag.TagType.STORE_CITY || item.Type == ViewTag.TagType.STORE_ZIP_CODE || item.Type == ViewTag.TagType.STORE_PHONE || item.Type == ViewTag.TagType.STORE_WEB || item.Type == ViewTag.TagType.BANK_ACCOUNT_NUMBER || item.Type == ViewTag.TagType.CARD_TRANSACTION_PROP)
            {
                bool reused = false;
                if (item.Type == ViewTag.TagType.NOTES)
                    view = GetView(convertView, parent, ViewTag.TagType.NOTES, 2131492954, out reused);

                if (item.Type == ViewTag.TagType.BANK_ACCOUNT_NUMBER)
                    view = GetView(convertView, parent, ViewTag.TagType.BANK_ACCOUNT_NUMBER, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.STORE_NAME_SINGLE_LINE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_NAME_SINGLE_LINE, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_ORG_NUMBER)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_ORG_NUMBER, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_STREET)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_STREET, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_CITY)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_CITY, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_ZIP_CODE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_ZIP_CODE, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_PHONE)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_PHONE, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORE_WEB)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_WEB, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.CARD_TRANSACTION_PROP)
                    view = GetView(convertView, parent, ViewTag.TagType.CARD_TRANSACTION_PROP, 2131492955, out reused);

                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetEditTextColor(item, editText);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.AMOUNT || item.Type == ViewTag.TagType.DESCRIPTION || item.Type == ViewTag.TagType.ACTIVITY_NAME)
            {
                bool reused = false;
                if (item.Type == ViewTag.TagType.AMOUNT)
                    view = GetView(convertView, parent, ViewTag.TagType.AMOUNT, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.ACTIVITY_NAME)
                    view = GetView(convertView, parent, ViewTag.TagType.ACTIVITY_NAME, 2131492955, out reused);
                else
                    view = GetView(convertView, parent, ViewTag.TagType.DESCRIPTION, 2131492955, out reused);

                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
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
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.PERSONAL_NUMBER, 2131492954, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                floatLabel.SetHint(item.Title);
                editText.SetText(StringResourceAccessor.GetString("CHANGE", null), TextView.BufferType.Normal);
                editText.Tag = item;
                editText.SetTextColor(_readOnly ? new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)) : Color.DarkRed);
                SetEditTextEnableStatus(editText, item);
                editText.Focusable = false;
                editText.SetOnClickListener(item.Listener);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
            }
            else if (item.Type == ViewTag.TagType.STORE_NAME || item.Type == ViewTag.TagType.RECEIPTTAG || item.Type == ViewTag.TagType.DATE_FORMAT || item.Type == ViewTag.TagType.PERSON_EMAIL || item.Type == ViewTag.TagType.PERSON_PHONE || item.Type == ViewTag.TagType.STORE_COUNTRY || item.Type == ViewTag.TagType.STORETAG || item.Type == ViewTag.TagType.PERSON_EXTRA_EMAIL)
            {
                bool reused = false;
                if (item.Type == ViewTag.TagType.RECEIPTTAG)
                    view = GetView(convertView, parent, ViewTag.TagType.RECEIPTTAG, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.STORE_NAME)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_NAME, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.DATE_FORMAT)
                    view = GetView(convertView, parent, ViewTag.TagType.DATE_FORMAT, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_EMAIL)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_EMAIL, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_PHONE)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_PHONE, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.STORE_COUNTRY)
                    view = GetView(convertView, parent, ViewTag.TagType.STORE_COUNTRY, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.STORETAG)
                    view = GetView(convertView, parent, ViewTag.TagType.STORETAG, 2131492954, out reused);
                else if (item.Type == ViewTag.TagType.PERSON_EXTRA_EMAIL)
                    view = GetView(convertView, parent, ViewTag.TagType.PERSON_EXTRA_EMAIL, 2131492954, out reused);

                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                if (item.Type == ViewTag.TagType.RECEIPTTAG || item.Type == ViewTag.TagType.STORETAG)
                    editText.SetText(item.TagNames, TextView.BufferType.Normal);
                else
                    editText.SetText(item.StringValue, TextView.BufferType.Normal);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
            }
            else if (item.Type == ViewTag.TagType.DATE_OF_PURCHASE)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.DATE_OF_PURCHASE, 2131492955, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                if (item.Datetime.HasValue)
                    editText.SetText(item.Datetime.Value.ToShortDateString(), TextView.BufferType.Normal);
                SetHintDateTime(item, editText);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                editText.SetOnClickListener(item.Listener);
                SetEditTextEnableStatus(editText, item);
                editText.Focusable = false;
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                SetEditTextColor(item, editText);
            }
            else if (item.Type == ViewTag.TagType.VERIFICATIONNUMBER)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.VERIFICATIONNUMBER, 2131492999, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296778);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetTextColor(item, editText);
                editText.Enabled = false;
                editText.Focusable = false;
            }
            else if (item.Type == ViewTag.TagType.CUSTOM_FIELD)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CUSTOM_FIELD, 2131492955, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title + " (" + item.TitleExtra + ")");
                SetEditTextColor(item, editText);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                SetEditTextColor(item, editText);
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.PERSON_PASSWORD_WEB)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.PERSON_PASSWORD_WEB, 2131492949, out reused);
                view.FindViewById<TextView>(2131296605).SetText(item.Title, TextView.BufferType.Normal);
                InitializeCallbacks(item, view, false, true);
            }
            else if (item.Type == ViewTag.TagType.GRAY_SEPARATOR)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.GRAY_SEPARATOR, 2131492965, out reused);
            }
            else if (item.Type == ViewTag.TagType.STORE_CREATE)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.STORE_CREATE, 2131492944, out reused);
                TextView textView = (TextView)view.FindViewById(2131296570);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                SetHint(item, textView, "");
                ImageButton button = view.FindViewById(2131296393) as ImageButton;
                InitializeCallbacks(item, button, false, false);
                textView = (TextView)view.FindViewById(2131296524);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.CURRENCY || item.Type == ViewTag.TagType.PAYMENT_TYPE)
            {
                bool reused = false;
                view = GetView(convertView, parent, item.Type, 2131492954, out reused);
                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.TextWatcher = item.TextWatcher;
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                editText.Tag = item;
                floatLabel.SetHint(item.Title);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                SetEditTextColor(item, editText);
            }
            else if (item.Type == ViewTag.TagType.VAT || item.Type == ViewTag.TagType.EXCHANGE_RATE || item.Type == ViewTag.TagType.TIP)
            {
                bool reused = false;
                if (item.Type == ViewTag.TagType.VAT)
                    view = GetView(convertView, parent, ViewTag.TagType.VAT, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.TIP)
                    view = GetView(convertView, parent, ViewTag.TagType.TIP, 2131492955, out reused);
                else if (item.Type == ViewTag.TagType.EXCHANGE_RATE)
                    view = GetView(convertView, parent, ViewTag.TagType.EXCHANGE_RATE, 2131492955, out reused);

                FloatLabeledEditText floatLabel = view.FindViewById<FloatLabeledEditText>(2131296448);
                floatLabel.Tag = item;
                EditText editText = (EditText)view.FindViewById(2131296742);
                editText.SetText(item.StringValue, TextView.BufferType.Normal);
                floatLabel.SetHint(item.Title);
                SetEditTextColor(item, editText);
                SetEditTextEnableStatus(editText, item);
                editText.SetOnClickListener(item.Listener);
                editText.Focusable = false;
                if (!reused)
                    editText.SetBackgroundDrawable(_readOnly ? GetTransparentStateListDrawable(editText.Background) : GetStateListDrawable(editText.Background));
                SetEditTextColor(item, editText);
                editText.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.HEADER)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.HEADER, 2131492966, out reused);
                ((TextView)view.FindViewById(2131296757)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.REQUIRED_FIELD_HINT)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.HEADER, 2131492985, out reused);
                ((TextView)view.FindViewById(2131296757)).SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.HEADER_REPRESENTATION || item.Type == ViewTag.TagType.HEADER_ACCOUNTING || item.Type == ViewTag.TagType.HEADER_RECEIPIENT)
            {
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.HEADER_REPRESENTATION);
                types.Add(ViewTag.TagType.HEADER_ACCOUNTING);
                types.Add(ViewTag.TagType.HEADER_RECEIPIENT);
                bool reused = false;
                view = GetView(convertView, parent, types, 2131492967, out reused);
                ((TextView)view.FindViewById(2131296757)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
                ImageView icon = (ImageView)view.FindViewById(2131296485);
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
                icon.SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                InitializeCallbacks(item, view, true, false);
            }
            else if (item.Type == ViewTag.TagType.HEADER_ATTACHMENTS)
            {
                bool reused = false;
                view = GetView(convertView, parent, item.Type, 2131492967, out reused);
                ((TextView)view.FindViewById(2131296757)).SetText(item.Title.ToUpper(), TextView.BufferType.Normal);
                ImageView icon = (ImageView)view.FindViewById(2131296485);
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
                InitializeCallbacks(item, view, true, false);
            }
            else if (item.Type == ViewTag.TagType.HEADER3)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.HEADER3, 2131492968, out reused);
                ((TextView)view.FindViewById(2131296795)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296825)).SetText(item.StringValue, TextView.BufferType.Normal);
                ((ImageView)view.FindViewById(2131296275)).SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.CREATE_STORE)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CREATE_STORE, 2131492951, out reused);
                ((TextView)view.FindViewById(2131296795)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296825)).SetText(item.StringValue, TextView.BufferType.Normal);
                ((ImageView)view.FindViewById(2131296275)).SetImageBitmap(Helpers.GetResourceBitmap(item.IconResource, 0, 0));
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.COST_CENTER)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.COST_CENTER, 2131492950, out reused);
                TextView textView = (TextView)view.FindViewById(2131296739);
                textView.SetText(item.CostCenter, TextView.BufferType.Normal);
                SetHint(item, textView, "");
                InitializeCallbacks(item, textView, false, false);
                textView = (TextView)view.FindViewById(2131296749);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.REPRESENTATION || item.Type == ViewTag.TagType.ACCOUNTING)
            {
                var types = new HashSet<ViewTag.TagType>();
                types.Add(ViewTag.TagType.REPRESENTATION);
                types.Add(ViewTag.TagType.ACCOUNTING);
                bool reused = false;
                view = GetView(convertView, parent, types, 2131492981, out reused);
                ((TextView)view.FindViewById(2131296768)).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296769)).SetText(item.StringValue, TextView.BufferType.Normal);
                ImageView icon = view.FindViewById(2131296491) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230899, 0, 0));
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
                icon = view.FindViewById(2131296493) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? 2131230902 : 2131230901, 0, 0));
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
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ATTACHMENT, 2131492945, out reused);
                TextView textView = (TextView)view.FindViewById(2131296738);
                if (string.IsNullOrEmpty(item.StringValue))
                {
                    textView.Text = "";
                    textView.SetHint(2131624013);
                    textView.SetHintTextColor(Color.Red);
                }
                else
                {
                    textView.SetText(item.StringValue, TextView.BufferType.Normal);
                }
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
                ProgressBar progress = view.FindViewById(2131296480) as ProgressBar;
                progress.Visibility = ViewStates.Visible;
                ImageView editIcon = view.FindViewById(2131296488) as ImageView;
                editIcon.SetImageBitmap(Helpers.GetResourceBitmap(2131230899, 0, 0));
                InitializeCallbacks(item, editIcon, false, false);
                ImageView placeholder = view.FindViewById(2131296492) as ImageView;
                if (!item.IsCustomerCreated)
                {
                    placeholder.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                    editIcon.Visibility = ViewStates.Invisible;
                }
                else
                {
                    placeholder.SetImageBitmap(Helpers.GetResourceBitmap(2131230818, 0, 0));
                    editIcon.Visibility = ViewStates.Visible;
                }
                ImageView thumbnail = view.FindViewById(2131296487) as ImageView;
                if (item.ImageViewBitmap != null)
                {
                    thumbnail.SetImageBitmap(item.ImageViewBitmap);
                    thumbnail.Visibility = ViewStates.Visible;
                    progress.Visibility = ViewStates.Invisible;
                    placeholder.Visibility = ViewStates.Invisible;
                }
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                {
                    float size = ScreenMetrics.DpToPixels(50f, _context);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, thumbnail, true, progress, null, (int)size, (int)size, null, placeholder, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    thumbnail.Visibility = ViewStates.Invisible;
                    placeholder.Visibility = ViewStates.Visible;
                }
                InitializeCallbacks(item, thumbnail, false, true);
                InitializeCallbacks(item, placeholder, false, true);
            }
            else if (item.Type == ViewTag.TagType.REPRESENTATION_HEADER)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.REPRESENTATION_HEADER, 2131492983, out reused);
                TextView textView = (TextView)view.FindViewById(2131296766);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(2131296767);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                SetHint(item, textView, "");
                ImageView icon = view.FindViewById(2131296490) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230899, 0, 0));
                if (_readOnly)
                {
                    icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    icon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, icon, false, false);
                }
                icon = view.FindViewById(2131296486) as ImageView;
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230897, 0, 0));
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
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.EXPENSE, 2131492956, out reused);
                (view.FindViewById(2131296742) as TextView).SetText(item.Title, TextView.BufferType.Normal);
                (view.FindViewById(2131296741) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
                view.FindViewById<TextView>(2131296736).SetText(item.Amount, TextView.BufferType.Normal);
                ImageView icon = view.FindViewById<ImageView>(2131296431);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230905, 0, 0));
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(2131296497);
                icon.Visibility = ViewStates.Gone;
                RadioButton radio = view.FindViewById(2131296621) as RadioButton;
                radio.Checked = item.IsSelected;
                InitializeCallbacks(item, radio, false, false);
            }
            else if (item.Type == ViewTag.TagType.ONGOING_EXPENSE || item.Type == ViewTag.TagType.ONGOING_EXPENSE_PICK)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.EXPENSE, 2131492956, out reused);
                TextView textView = view.FindViewById(2131296742) as TextView;
                string typeName = "";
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
                title = typeName + (title != null && title.Length > 0 && typeName.Length > 0 ? ": " : "") + title;
                SpannableString spannable = new SpannableString(title);
                StyleSpan boldSpan = new StyleSpan(TypefaceStyle.Bold);
                spannable.SetSpan(boldSpan, 0, typeName.Length, SpanTypes.ExclusiveExclusive);
                textView.SetText(spannable, TextView.BufferType.Normal);
                textView = view.FindViewById(2131296741) as TextView;
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = view.FindViewById<TextView>(2131296736);
                if (item.Type == ViewTag.TagType.ONGOING_EXPENSE)
                {
                    string amount = item.Amount + "  " + item.TitleExtra;
                    core.Utilities.WriteLine("Setting amount {0} for {1}: ", new object[] { amount, item.Title });
                    textView.SetText(amount, TextView.BufferType.Normal);
                    textView.SetTextColor(item.TitleColor);
                }
                else
                {
                    textView.SetText(item.Amount, TextView.BufferType.Normal);
                    textView.SetTextColor(_context.ApplicationContext.Resources.GetColor(2131099648));
                }
                ImageView icon = view.FindViewById<ImageView>(2131296431);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230905, 0, 0));
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(2131296369);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                ((FrameLayout.LayoutParams)icon.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5f, _context), 0, (int)ScreenMetrics.DpToPixels(5f, _context), 0);
                ProgressBar progress = view.FindViewById<ProgressBar>(2131296615);
                if (item.ImageUrl != null)
                {
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 60, 60, null, null, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230885, 0, 0));
                }
                (view.FindViewById(2131296621) as RadioButton).Visibility = ViewStates.Gone;
                icon = view.FindViewById<ImageView>(2131296497);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? 2131230894 : 2131230893, 0, 0));
                if (item.Type == ViewTag.TagType.ONGOING_EXPENSE)
                {
                    FeedItemTag feedTag = item.Tag as FeedItemTag;
                    if (feedTag != null)
                    {
                        if (feedTag.Record.ReceiptVerification != null && feedTag.Record.ReceiptVerification.CardTransaction != null)
                        {
                            icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? 2131230924 : 2131230923, 0, 0));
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
                    icon = view.FindViewById<ImageView>(2131296705);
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
                    if (reused)
                        icon.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? 2131230894 : 2131230893, 0, 0));
                    icon.SetOnClickListener(item.Listener);
                    icon.Tag = item;
                }
            }
            else if (item.Type == ViewTag.TagType.CARD_TRANSACTION)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CARD_TRANSACTION, 2131492956, out reused);
                (view.FindViewById(2131296742) as TextView).SetText(item.Title, TextView.BufferType.Normal);
                (view.FindViewById(2131296741) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
                TextView amountView = view.FindViewById<TextView>(2131296736);
                amountView.SetText(item.Amount, TextView.BufferType.Normal);
                amountView.SetTextColor(_context.ApplicationContext.Resources.GetColor(2131099648));
                ImageView icon = view.FindViewById<ImageView>(2131296431);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230905, 0, 0));
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(2131296369);
                ((FrameLayout.LayoutParams)icon.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5f, _context), 0, (int)ScreenMetrics.DpToPixels(5f, _context), 0);
                ProgressBar progress = view.FindViewById<ProgressBar>(2131296615);
                if (item.ImageUrl != null)
                {
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 60, 60, null, null, false);
                }
                else
                {
                    progress.Visibility = ViewStates.Invisible;
                    icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230866, 0, 0));
                }
                (view.FindViewById(2131296621) as RadioButton).Visibility = ViewStates.Gone;
                icon = view.FindViewById<ImageView>(2131296497);
                icon.Visibility = ViewStates.Gone;
            }
            else if (item.Type == ViewTag.TagType.ONGOING_EXPENSE_HEADER || item.Type == ViewTag.TagType.GUESTS_HEADER)
            {
                FrameLayout header = new FrameLayout(_context.ApplicationContext);
                AbsListView.LayoutParams headerParams = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(35f, _context));
                header.SetBackgroundColor(_context.ApplicationContext.Resources.GetColor(2131099838));
                header.LayoutParameters = headerParams;
                TextView headerText = new TextView(_context.ApplicationContext);
                if (Helpers.IsDarkMode())
                    headerText.SetTextColor(Helpers.IsDarkMode() ? Color.White : Color.Black);
                headerText.TextFormatted = Helpers.ToSpannableString(item.StringValue.ToUpper(), _context.Assets, "H");
                FrameLayout.LayoutParams textParams = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                textParams.Gravity = GravityFlags.Center;
                headerText.LayoutParameters = textParams;
                header.AddView(headerText);
                if (item.Type == ViewTag.TagType.GUESTS_HEADER)
                {
                    ImageView addIcon = new ImageView(_context);
                    addIcon.SetImageBitmap(Helpers.GetResourceBitmap(2131230897, 0, 0));
                    FrameLayout.LayoutParams iconParams = new FrameLayout.LayoutParams((int)ScreenMetrics.DpToPixels(25f, _context), (int)ScreenMetrics.DpToPixels(25f, _context));
                    iconParams.Gravity = GravityFlags.CenterVertical | GravityFlags.Right;
                    iconParams.SetMargins(0, 0, (int)ScreenMetrics.DpToPixels(10f, _context), 0);
                    addIcon.LayoutParameters = iconParams;
                    header.AddView(addIcon);
                    if (_readOnly)
                        addIcon.Visibility = ViewStates.Invisible;
                    else
                        addIcon.Visibility = ViewStates.Visible;
                    InitializeCallbacks(item, addIcon, false, false);
                }
                view = header;
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_NOT_SENT)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_NOT_SENT, 2131492959, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_PAID)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_PAID, 2131492959, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_EXPENSES_SENT)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_EXPENSES_SENT, 2131492959, out reused);
                SetupOrgExpenseView(view, item);
            }
            else if (item.Type == ViewTag.TagType.ORG_ONGOING_ACTIVITIES)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_ONGOING_ACTIVITIES, 2131492975, out reused);
                view.FindViewById<TextView>(2131296642).SetText(item.Title, TextView.BufferType.Normal);
                view.FindViewById<TextView>(2131296640).SetText(item.StringValue, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296641)).SetText(Helpers.FormatDateTime(item.Datetime.Value, CoreFacade.Instance.Person.Preferences), TextView.BufferType.Normal);
                ProgressBar progress = view.FindViewById(2131296480) as ProgressBar;
                progress.Visibility = ViewStates.Visible;
                ImageView icon = view.FindViewById<ImageView>(2131296313);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(2131230905, 0, 0));
                if (!item.IsChanged)
                    icon.Visibility = ViewStates.Invisible;
                else
                    icon.Visibility = ViewStates.Visible;
                icon = view.FindViewById<ImageView>(2131296590);
                icon.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                if (item.ImageUrl != null)
                {
                    icon.SetImageBitmap(null);
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, icon, true, progress, null, 0, 0, null, null, false);
                }
            }
            else if (item.Type == ViewTag.TagType.ORG_FEEDITEM)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_FEEDITEM, 2131492963, out reused);
                view.FindViewById<TextView>(2131296744).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296439)).SetText(item.DateTimeString, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.ORG_FEEDITEM_PIC)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_FEEDITEM_PIC, 2131492962, out reused);
                ProgressBar progress = view.FindViewById<ProgressBar>(2131296480);
                ImageView picture = view.FindViewById<ImageView>(2131296495);
                picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                float size = ScreenMetrics.DpToPixels(45f, _context);
                Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
                view.FindViewById<TextView>(2131296744).SetText(item.Title, TextView.BufferType.Normal);
                ((TextView)view.FindViewById(2131296439)).SetText(item.DateTimeString, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.FIRSTPAGE_FEEDITEM)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.FIRSTPAGE_FEEDITEM, 2131492961, out reused);
                TextView textView = view.FindViewById<TextView>(2131296440);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(2131296439);
                textView.Visibility = ViewStates.Visible;
                if (item.DateTimeString != null)
                    textView.SetText(item.DateTimeString, TextView.BufferType.Normal);
                else
                    textView.Visibility = ViewStates.Gone;
                textView = view.FindViewById<TextView>(2131296441);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.FIRSTPAGE_FEEDITEM_PIC)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.FIRSTPAGE_FEEDITEM_PIC, 2131492960, out reused);
                ProgressBar progress = view.FindViewById<ProgressBar>(2131296480);
                ImageView picture = view.FindViewById<ImageView>(2131296495);
                picture.SetImageBitmap(Helpers.GetResourceBitmap(Android.Resource.Drawable.IcMenuGallery, 0, 0));
                float size = ScreenMetrics.DpToPixels(45f, _context);
                Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
                TextView textView = view.FindViewById<TextView>(2131296440);
                textView.SetText(item.StringValue, TextView.BufferType.Normal);
                textView = (TextView)view.FindViewById(2131296439);
                textView.Visibility = ViewStates.Visible;
                if (item.DateTimeString != null)
                    textView.SetText(item.DateTimeString, TextView.BufferType.Normal);
                else
                    textView.Visibility = ViewStates.Gone;
                textView = view.FindViewById<TextView>(2131296441);
                textView.SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.RECEIPIENT)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.RECEIPIENT, 2131492980, out reused);
                TextView textView = view.FindViewById<TextView>(2131296762);
                textView.Text = item.Title;
                InitializeCallbacks(item, textView, false, false);
                textView.Tag = item;
                SetHint(item, textView, "");
                SetTextColor(item, textView);
                ImageView icon = view.FindViewById<ImageView>(2131296489);
                InitializeCallbacks(item, icon, false, false);
                icon.Tag = item;
                icon = view.FindViewById<ImageView>(2131296507);
                InitializeCallbacks(item, icon, false, false);
                icon.Tag = item;
            }
            else if (item.Type == ViewTag.TagType.ORG_PROPERTY)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ORG_PROPERTY, 2131492976, out reused);
                TextView textView = view.FindViewById<TextView>(2131296761);
                textView.Text = item.Title;
                textView.Tag = item;
                InitializeCallbacks(item, textView, false, false);
                ImageView picture = view.FindViewById<ImageView>(2131296499);
                picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                ProgressBar progress = view.FindViewById<ProgressBar>(2131296480);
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
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACCOUNT_HEADER_PROFILE_PICTURE, 2131492942, out reused);
                ImageView picture = view.FindViewById<ImageView>(2131296613);
                if (_app.ProfilePicture != null)
                    picture.SetImageBitmap(_app.ProfilePicture);
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, null, null, 0, 0, null, null, false);
                else
                    picture.SetImageBitmap(_app.StandardProfilePicture);
                picture = view.FindViewById<ImageView>(2131296808);
                if (_readOnly)
                    picture.Visibility = ViewStates.Invisible;
                else
                    picture.Visibility = ViewStates.Visible;
                InitializeCallbacks(item, picture, false, false);
                view.FindViewById<TextView>(2131296614).SetText(item.Title, TextView.BufferType.Normal);
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.ACCOUNT_HEADER_BG_PICTURE)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACCOUNT_HEADER_BG_PICTURE, 2131492941, out reused);
                ImageView picture = view.FindViewById<ImageView>(2131296337);
                if (_app.ProfileBackgroundPictureLarge != null)
                    picture.SetImageBitmap(_app.ProfileBackgroundPictureLarge);
                else if (!string.IsNullOrEmpty(item.ImageUrl))
                    Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, null, null, 0, 0, null, null, false);
                else
                    picture.SetImageBitmap(_app.StandardBackgroundPicture);
                picture = view.FindViewById<ImageView>(2131296807);
                if (_readOnly)
                    picture.Visibility = ViewStates.Invisible;
                else
                    picture.Visibility = ViewStates.Visible;
                InitializeCallbacks(item, picture, false, false);
                view.FindViewById<TextView>(2131296338).SetText(item.Title, TextView.BufferType.Normal);
                InitializeCallbacks(item, view, false, false);
            }
            else if (item.Type == ViewTag.TagType.CALCULATE_TAX || item.Type == ViewTag.TagType.LIQUOR_INCLUDED_SWITCH)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.CALCULATE_TAX, 2131492947, out reused);
                TextView textView = view.FindViewById<TextView>(2131296752);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                if (item.Type != ViewTag.TagType.LIQUOR_INCLUDED_SWITCH)
                {
                    SetTextColor(item, textView);
                    textView.SetTextSize(ComplexUnitType.Sp, 18f);
                }
                else
                {
                    textView.SetTextSize(ComplexUnitType.Sp, 16f);
                }
                Switch toggle = view.FindViewById<Switch>(2131296790);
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
                if (toggle.Tag == null)
                {
                    ViewTag switchTag = new ViewTag();
                    switchTag.Type = item.Type;
                    switchTag.IsChanged = toggle.Checked == item.IsSelected;
                    toggle.Tag = switchTag;
                }
                toggle.SetOnCheckedChangeListener(item.OnCheckedChangeListener);
                toggle.Checked = item.IsSelected;
                if (_readOnly)
                    toggle.Enabled = false;
                else
                    toggle.Enabled = true;
            }
            else if (item.Type == ViewTag.TagType.USE_OLD_CAMERA_PROP || item.Type == ViewTag.TagType.DISABLE_OCR || item.Type == ViewTag.TagType.SHOW_CAMERA_ON_NEW_EXPENSE)
            {
                bool reused = false;
                view = GetView(convertView, parent, item.Type, 2131492947, out reused);
                TextView textView = view.FindViewById<TextView>(2131296752);
                textView.SetText(item.Title, TextView.BufferType.Normal);
                SetTextColor(item, textView);
                textView.SetTextSize(ComplexUnitType.Sp, 18f);
                Switch toggle = view.FindViewById<Switch>(2131296790);
                toggle.TextOff = StringResourceAccessor.GetString("NO", null);
                toggle.TextOn = StringResourceAccessor.GetString("YES", null);
                if (toggle.Tag == null)
                {
                    ViewTag switchTag = new ViewTag();
                    switchTag.Type = item.Type;
                    switchTag.IsChanged = toggle.Checked == item.IsSelected;
                    toggle.Tag = switchTag;
                }
                toggle.SetOnCheckedChangeListener(item.OnCheckedChangeListener);
                toggle.Checked = item.IsSelected;
                if (_readOnly)
                    toggle.Enabled = false;
                else
                    toggle.Enabled = true;
            }
            else if (item.Type == ViewTag.TagType.NEW_ACTIVITY_FEEDITEM)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.NEW_ACTIVITY_FEEDITEM, 2131492971, out reused);
                view.FindViewById<TextView>(2131296573).SetText(item.Title, TextView.BufferType.Normal);
            }
            else if (item.Type == ViewTag.TagType.ACTIVITY_FEEDITEM)
            {
                bool reused = false;
                view = GetView(convertView, parent, ViewTag.TagType.ACTIVITY_FEEDITEM, 2131492943, out reused);
                view.FindViewById<TextView>(2131296314).SetText(item.Title, TextView.BufferType.Normal);
                view.FindViewById<TextView>(2131296311).SetText(item.StringValue, TextView.BufferType.Normal);
                view.FindViewById<TextView>(2131296310).SetText(item.DateTimeString, TextView.BufferType.Normal);
                ImageView changedIcon = view.FindViewById<ImageView>(2131296313);
                int iconSize = (int)ScreenMetrics.DpToPixels(20f, _context);
                changedIcon.SetImageBitmap(Helpers.GetResourceBitmap(2131230905, iconSize, iconSize));
                if (!item.IsChanged)
                    changedIcon.Visibility = ViewStates.Invisible;
                else
                    changedIcon.Visibility = ViewStates.Visible;
                ImageView brandImage = view.FindViewById<ImageView>(2131296341);
                FloatingActionButton addButton = view.FindViewById<FloatingActionButton>(2131296318);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    addButton.Elevation = 10f;
                    addButton.TranslationZ = 12f;
                }
                if (((ExpenseReport)item.Tag).Status == StatusType.PAID)
                {
                    addButton.Visibility = ViewStates.Gone;
                }
                else if (item.Listener != null || !string.IsNullOrEmpty(item.ImageUrl))
                {
                    brandImage.Visibility = ViewStates.Gone;
                    addButton.Show();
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
                    InitializeCallbacks(item, addButton, false, true);
                }
                else
                {
                    addButton.Show();
                    brandImage.Visibility = ViewStates.Gone;
                }
            }

            view.Tag = item;
            return view;
        }

        private void SetupOrgExpenseView(View view, ViewTag item)
        {
            (view.FindViewById(2131296761) as TextView).SetText(item.Title, TextView.BufferType.Normal);
            (view.FindViewById(2131296758) as TextView).SetText(item.StringValue, TextView.BufferType.Normal);
            ImageView picture = view.FindViewById<ImageView>(2131296499);
            picture.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
            ProgressBar progress = view.FindViewById<ProgressBar>(2131296480);
            float size = ScreenMetrics.DpToPixels(60f, _context);
            Helpers.BeginDownloadingImageAsync(item.ImageUrl, picture, true, progress, null, (int)size, (int)size, null, null, false);
            InitializeCallbacks(item, picture, false, false);
        }

        private static void SetHint(ViewTag item, TextView tv, string text = "")
        {
            if (string.IsNullOrEmpty(text))
            {
                if (item.StringValue == null || item.StringValue.Length == 0)
                {
                    tv.SetHint(2131624014);
                    if (item.Listener != null)
                        tv.SetHintTextColor(Color.Red);
                }
                else if (item.TagNames == null || item.TagNames.Length == 0)
                {
                    tv.SetHint(2131624014);
                    if (item.Listener != null)
                        tv.SetHintTextColor(Color.Red);
                }
            }
            else
            {
                tv.Hint = text;
                tv.SetHintTextColor(Color.Gray);
            }
        }

        private static void SetHint(ViewTag item, TextView tv, string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (item.StringValue == null || item.StringValue.Length == 0)
                {
                    tv.SetHint(2131624014);
                    tv.SetHintTextColor(color);
                    return;
                }
                if (item.TagNames == null || item.TagNames.Length == 0)
                {
                    tv.SetHint(2131624014);
                    tv.SetHintTextColor(color);
                }
            }
            else
            {
                tv.Hint = text;
                tv.SetHintTextColor(color);
            }
        }

        private static void SetHintDateTime(ViewTag item, TextView tv)
        {
            if (item.Datetime == System.DateTime.MinValue)
            {
                tv.SetHint(2131624014);
                tv.SetHintTextColor(Color.Red);
            }
        }

        private void SetTextColor(ViewTag item, TextView tv)
        {
            if (!_readOnly && item.Listener != null)
            {
                if (Organization != null && Organization.AccentColor != null)
                {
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
                    tv.SetTextColor(_app.ApplicationColor);
                    tv.SetHintTextColor(_app.ApplicationColor);
                }
            }
            else
            {
                tv.SetTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
                tv.SetHintTextColor(new Color((int)(Helpers.IsDarkMode() ? Color.White : Color.Black)));
            }
        }

        private void SetEditTextEnableStatus(EditText et, ViewTag item)
        {
            if (_readOnly)
            {
                et.Enabled = false;
                return;
            }
            if (item.Listener == null && item.TextWatcher == null)
            {
                et.Enabled = false;
                return;
            }
            et.Enabled = true;
        }

        private void SetEditTextColor(ViewTag item, EditText et)
        {
            if (!_readOnly && (item.Listener != null || item.TextWatcher != null))
            {
                if (Organization != null && Organization.AccentColor != null)
                {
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

        private bool InitializeCallbacks(ViewTag item, View v, bool header = false, bool overridReadstatus = false)
        {
            bool initialized = false;
            if (item.Listener != null)
            {
                if (!_readOnly || overridReadstatus)
                {
                    v.SetOnClickListener(item.Listener);
                    v.SetBackgroundDrawable(!header ? GetStateListDrawable() : GetDarkStateListDrawable());
                    TextView tv = v as TextView;
                    if (tv != null)
                    {
                        if (Organization != null && Organization.AccentColor != null)
                        {
                            try
                            {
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
                    v.SetOnClickListener(null);
                    if (!header)
                        v.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
                    else
                        v.SetBackgroundDrawable(new ColorDrawable(_context.Resources.GetColor(2131099764)));
                    TextView tv = v as TextView;
                    if (tv != null)
                        tv.SetTextColor(_context.Resources.GetColor(2131099762));
                }
                v.Tag = item;
            }
            return initialized;
        }

        protected View GetView(View convertView, ViewGroup parent, ViewTag.TagType type, int resid, out bool reusedView)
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
        protected static int _lvi_store_header_view = 2131492979;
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
		protected int _default_store_image_resid = 2131230927;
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

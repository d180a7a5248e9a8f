/*
 * Holds the per-row data and callbacks for one piece of a screen, with a TagType choosing what
 * kind of row it is and the other fields filled in as that kind needs. Because the class derives
 * from Java.Lang.Object, an instance can be handed to Android APIs that expect a Java object.
 * Every member is a plain stored value with no checks or side effects, so callers decide which
 * fields matter for each kind. ToString is the only member with behaviour, and it returns the
 * title.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;

using FL_WK_DroidLayout;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.droid
{
    public class ViewTag : Java.Lang.Object
    {
        /// <summary>
        /// Plain backing fields are protected rather than private, so subclasses can read and write
        /// them directly without going through the properties.
        /// </summary>
        protected String _organizationId;
        public String OrganizationId
        {
            get { return _organizationId; }
            set { _organizationId = value; }
        }

        /// <summary>
        /// Defaults to the first enum member until set.
        /// </summary>
        protected TagType _type;

        /// <summary>
        /// Members take their values from declaration order starting at zero, so a tag whose Type
        /// is never assigned reports SUMMARY, and inserting a member in the middle renumbers every
        /// member after it.
        /// </summary>
        public enum TagType {
            SUMMARY, DESCRIPTION, RECEIPT_HEADER_VIEW, HEADER, HEADER3, HEADER_ACCOUNTING, HEADER_REPRESENTATION, HEADER_RECEIPIENT, DATE_OF_PURCHASE, RECEIPTTAG, STORETAG, AMOUNT, RECEIPTPIC, COST_CENTER, NOTES, CURRENCY, REPRESENTATION, REPRESENTATION_HEADER, STORE_NAME, 
            STORE_NAME_SINGLE_LINE, SELECT_STORE_VIEW, STORE_ORG_NUMBER, STORE_STREET, STORE_CITY, STORE_ZIP_CODE, STORE_PHONE, STORE_WEB, STORE_CREATE, STORE_COUNTRY, PERSON_FIRST_NAME,
            PERSON_LAST_NAME, PERSON_PHONE, PERSON_EMAIL, PERSON_EXTRA_EMAIL, PERSON_PASSWORD, PERSON_PASSWORD_WEB, PERSON_CONFIRM_PASSWORD,
            ACCOUNT_HEADER_PROFILE_PICTURE, ACCOUNT_HEADER_BG_PICTURE, VAT, ACCOUNTING, EXPENSE, ONGOING_EXPENSE, ONGOING_EXPENSE_HEADER, ONGOING_EXPENSE_PICK, ORG_EXPENSES_NOT_SENT, ORG_EXPENSES_PAID, ORG_EXPENSES_SENT,
            ORG_FEEDITEM, ORG_FEEDITEM_PIC, FIRSTPAGE_FEEDITEM, FIRSTPAGE_FEEDITEM_PIC, RECEIPIENT, VERIFICATIONNUMBER, ORG_PROPERTY,
            COMMENT, EXCHANGE_RATE, HEADER_ATTACHMENTS, ATTACHMENT, GRAY_SEPARATOR, PERSONAL_NUMBER, DATE_FORMAT, CREATE_STORE, CUSTOM_FIELD, CALCULATE_TAX, REQUIRED_FIELD_HINT,
            NEW_ACTIVITY_FEEDITEM, ACTIVITY_FEEDITEM, ACTIVITY_NAME, ORG_ONGOING_ACTIVITIES, PAYMENT_TYPE, BANK_ACCOUNT_NUMBER, LIQUOR_INCLUDED_SWITCH, GUESTS_HEADER,
            TIP, CARD_TRANSACTION, CARD_TRANSACTION_PROP, USE_OLD_CAMERA_PROP, DISABLE_OCR, SHOW_CAMERA_ON_NEW_EXPENSE};
        public TagType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        protected String _title;
        public String Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// An int kept as given; it stays 0 when no icon is assigned.
        /// </summary>
        protected int _iconResource;
        public int IconResource
        {
            get { return _iconResource; }
            set { _iconResource = value; }
        }

        /// <summary>
        /// The setter stores the reference as passed, so the bitmap is shared with whoever created
        /// it and is neither copied nor released here.
        /// </summary>
        protected Bitmap _imageViewBitmap;
        public Bitmap ImageViewBitmap
        {
            get { return _imageViewBitmap; }
            set { _imageViewBitmap = value; }
        }

        protected String _image_url;
        public String ImageUrl
        {
            get { return _image_url; }
            set { _image_url = value; }
        }

        protected String _store_address;
        public String StoreAddress
        {
            get { return _store_address; }
            set { _store_address = value; }
        }

        protected String _store_distance;
        public String StoreDistance
        {
            get { return _store_distance; }
            set { _store_distance = value; }
        }

        protected String _store_id;
        public String StoreId
        {
            get { return _store_id; }
            set { _store_id = value; }
        }

        /// <summary>
        /// Kept apart from the string StoreId; setting one never changes the other.
        /// </summary>
        protected int _store_identifier;
        public int StoreIdentifier
        {
            get { return _store_identifier; }
            set { _store_identifier = value; }
        }

        protected String _string_value;
        public String StringValue
        {
            get { return _string_value; }
            set { _string_value = value; }
        }

        protected View.IOnClickListener _listener;
        public View.IOnClickListener Listener
        {
            get { return _listener; }
            set { _listener = value; }
        }

        /// <summary>
        /// Separate from Listener, so a second click target can carry its own handler; assigning
        /// one leaves the other untouched.
        /// </summary>
        protected View.IOnClickListener _listenerImage;
        public View.IOnClickListener ListenerImage
        {
            get { return _listenerImage; }
            set { _listenerImage = value; }
        }

        /// <summary>
        /// The only auto-property, so unlike the other members it has no protected field that
        /// subclasses can reach.
        /// </summary>
        public FL_WK_DroidLayout.FloatLabeledEditText.ITextWatcher TextWatcher { get; set; }
        
        /// <summary>
        /// Null means no date has been set. DateTimeString is stored independently and is not
        /// derived from this value, so the two can disagree unless the caller sets both.
        /// </summary>
        protected Nullable<DateTime> _datetime;
        public Nullable<DateTime> Datetime
        {
            get { return _datetime; }
            set { _datetime = value; }
        }

        protected CompoundButton.IOnCheckedChangeListener _onCheckedChangeListener;
        public CompoundButton.IOnCheckedChangeListener OnCheckedChangeListener
        {
            get { return _onCheckedChangeListener; }
            set { _onCheckedChangeListener = value; }
        }

        protected String _dateTimeString;
        public String DateTimeString
        {
            get { return _dateTimeString; }
            set { _dateTimeString = value; }
        }

        protected String _tagnames;
        public String TagNames
        {
            get { return _tagnames; }
            set { _tagnames = value; }
        }

        protected String _cost_center;
        public String CostCenter
        {
            get { return _cost_center; }
            set { _cost_center = value; }
        }

        /// <summary>
        /// The int and string unique ids are independent fields; nothing here keeps them in step.
        /// </summary>
        protected int _uniqueid;
        public int Uniqueid
        {
            get { return _uniqueid; }
            set { _uniqueid = value; }
        }

        protected String _uniqueid_str;
        public String UniqueidStr
        {
            get { return _uniqueid_str; }
            set { _uniqueid_str = value; }
        }

        /// <summary>
        /// All bool flags start false until a caller sets them.
        /// </summary>
        protected bool _is_digital_receipt;
        public bool IsDigitalReceipt
        {
            get { return _is_digital_receipt; }
            set { _is_digital_receipt = value; }
        }

        protected bool _is_customer_created;
        public bool IsCustomerCreated
        {
            get { return _is_customer_created; }
            set { _is_customer_created = value; }
        }

        protected bool _is_selected;
        public bool IsSelected
        {
            get { return _is_selected; }
            set { _is_selected = value; }
        }

        /// <summary>
        /// Stored as text with no parsing or validation here, so any number formatting is up to the
        /// caller.
        /// </summary>
        protected String _amount;
        public String Amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        protected String _url;
        public String Url
        {
            get { return _url; }
            set { _url = value; }
        }

        protected TorrolixView _view;
        public TorrolixView View
        {
            get { return _view; }
            set { _view = value; }
        }

        protected int _itemType;
        public int ItemType
        {
            get { return _itemType; }
            set { _itemType = value; }
        }

        protected StoreType _storeType;
        public StoreType StoreType
        {
            get { return _storeType; }
            set { _storeType = value; }
        }

        protected string _title_extra;
        public string TitleExtra
        {
            get { return _title_extra; }
            set { _title_extra = value; }
        }

        /// <summary>
        /// Only stored here; nothing in this class sets it when other fields change.
        /// </summary>
        protected bool _is_changed;
        public bool IsChanged
        {
            get { return _is_changed; }
            set { _is_changed = value; }
        }
        
        /// <summary>
        /// Holds any value with no fixed type, so readers must cast it to whatever the writer
        /// stored.
        /// </summary>
        protected Object _tag;
        public Object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
        
        protected VerificationType _verificationType;
        public VerificationType VerificationType
        {
            get { return _verificationType; }
            set { _verificationType = value; }
        }

        /// <summary>
        /// Color is a struct, so an unset value has all channels at zero, which is fully
        /// transparent.
        /// </summary>
        protected Color _titleColor;
        public Color TitleColor
        {
            get { return _titleColor; }
            set { _titleColor = value; }
        }

        /// <summary>
        /// Anything that renders the tag through ToString shows its Title, and a tag with no title
        /// gives null.
        /// </summary>
        public override string ToString()
        {
            return Title;
        }

    }
}

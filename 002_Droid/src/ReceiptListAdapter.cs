/*
 * Binds receipts held in a ReceiptsHolder to recycled list rows, each showing description, amount,
 * store name, purchase time and a set of icons. GetView reads one receipt, then sets the selection
 * highlight, text styles for new receipts, a store icon downloaded at 70 dp, an organization icon
 * downloaded at 30 dp whose URL is cached per organization id, and indicators for expense lock,
 * core lock, unsynced changes and pending processing. The selected positions and locked receipts
 * come from the caller. Any exception while binding is logged and a plain row is returned instead
 * of failing the list.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Net;
using Android.Provider;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using Android.Support.V7.Widget;
using ZXing;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Person = com.torrolix.mobile.core.BL.Person;
 
namespace com.torrolix.mobile.droid
{ 
    public class ReceiptListAdapter : BaseAdapter<Receipt>
    { 
        protected Activity _context; 
        protected int _default_image_resid = Resource.Drawable.icon;
        /// <summary>
        /// The constructor replaces this set with the caller's set. Lookups build a new
        /// Java.Lang.Integer for each position, so whether a row counts as selected depends on the
        /// comparer the set was built with.
        /// </summary>
        protected HashSet<Java.Lang.Integer> _selectedPositions = new HashSet<Java.Lang.Integer>(new JavaLangIntegerComparer());
        protected HashSet<int> _lockedReceipts = new HashSet<int>();
        protected Color _my_color; // Application color
        /// <summary>
        /// There is no getter; the list is handed to the holder's AddReceipts, as the constructor
        /// does.
        /// </summary>
        public IList<Receipt> Receipts { set { _receipts.AddReceipts(value); } }
        protected ReceiptsHolder _receipts = new ReceiptsHolder();
        /// <summary>
        /// Organization id to icon URL, kept for the adapter's lifetime so each organization is
        /// fetched from CoreFacade at most once on a cache hit path.
        /// </summary>
        protected Dictionary<string, string> _organizationsIconUrl;
        protected Hashtable _organizations = new Hashtable();
        protected Person _person;
       
        public ReceiptListAdapter(Activity context, IList<Receipt> receipts, HashSet<Java.Lang.Integer> selectedPositions, HashSet<int> lockedReceipts)
        {
            _context = context;
            _organizationsIconUrl = new Dictionary<string, string>();
            _selectedPositions = selectedPositions;
            _receipts.AddReceipts(receipts);
            _lockedReceipts = lockedReceipts;
            _person = CoreFacade.Instance.Person;
            // The application context is expected to be this app's Application type; the color it
            // supplies is used for the date text.
            _my_color = (_context.ApplicationContext as Application).ApplicationColor;
        }
 
        /// <summary>
        /// Any exception from the holder, such as a position out of range, is logged and turned
        /// into a null receipt.
        /// </summary>
        public override Receipt this[int position] 
        {
            get
            {
                try
                {
                    return _receipts[position];
                }
                catch (Exception ex)
                {
                    Utilities.WriteLine("Exception: {0}", ex.Message);
                }
                return null;
            }
        }
        public override long GetItemId(int position){return position;} 
        /// <summary>
        /// Reports 0 both when no holder is present and when counting throws.
        /// </summary>
        public override int Count { get
            {
                try
                {
                    if (_receipts == null)
                    {
                        return 0;
                    }
                    return _receipts.Count();
                }
                catch (Exception ex)
                {
                    Utilities.WriteLine("Exception: {0}", ex.Message);
                } return 0;
            } 
        }
 
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            try
            {
                // A position at or past the current count yields null rather than a row.
                if (_receipts.Count() <= position)
                {
                    return null;
                }
                Receipt receipt = _receipts[position];
                // Passing parent with false gives the new row the parent's layout parameters
                // without attaching it, which the list view does itself.
                View view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.ReceiptsListRow, parent, false);
                view.Tag = position;
                // Selected rows are painted light gray and all others transparent, clearing any
                // highlight a recycled row carried.
                if (_selectedPositions.Contains(new Java.Lang.Integer(position)))
                {
                    view.SetBackgroundColor(Color.LightGray);
                }
                else
                {
                    view.SetBackgroundColor(Color.Transparent);
                }
                
                // Set the various texts
                TextView textView = (TextView)view.FindViewById(Resource.Id.ReceiptListRow_DescriptionTextView);
                textView.SetText(receipt.Description, TextView.BufferType.Normal);
                if (receipt.Status == StatusType.NEW)
                {
                    textView.SetTypeface(null, TypefaceStyle.BoldItalic);
                }
                else
                {
                    textView.SetTypeface(null, TypefaceStyle.Normal);
                }
                
                textView = (TextView)view.FindViewById(Resource.Id.ReceiptListRow_AmountTextView);
                textView.SetText(receipt.AmountFormatted, TextView.BufferType.Normal);
                if (receipt.Status == StatusType.NEW)
                {
                    textView.SetTypeface(null, TypefaceStyle.BoldItalic);
                }
                else
                {
                    textView.SetTypeface(null, TypefaceStyle.Normal);
                }
                
                textView = (TextView)view.FindViewById(Resource.Id.ReceiptListRow_StoreNameTextView);
                string store_name = receipt.StoreName;
                // The receipt's own StoreName wins; the linked store's name is used only when that
                // is null or empty and a store is present.
                if (string.IsNullOrEmpty(receipt.StoreName) && receipt.Store != null)
                {
                    store_name = receipt.Store.Name;
                }
                textView.SetText(store_name, TextView.BufferType.Normal);
                if (receipt.Status == StatusType.NEW)
                {
                    textView.SetTypeface(null, TypefaceStyle.Italic);
                }
                else
                {
                    textView.SetTypeface(null, TypefaceStyle.Normal);
                }


                textView = (TextView)view.FindViewById(Resource.Id.ReceiptListRow_DateTimeTextView);
                // A receipt with no purchase time makes Value throw, which ends in the catch below
                // and yields the fallback row.
                string date_time = Helpers.FormatDateTime(receipt.PurchaseDateTime.Value, _person.Preferences);
                textView.SetText(date_time, TextView.BufferType.Normal);
                textView.SetTextColor(_my_color);

                ImageView imgView = view.FindViewById(Resource.Id.ReceiptListRow_StoreIconImageView) as ImageView;
                // The default icon is set first so a recycled row shows it until the download
                // replaces it.
                imgView.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                
                ProgressBar progress_Bar = view.FindViewById(Resource.Id.Row_ProgressBar) as ProgressBar;
                if (receipt.StoreIconUrl != null && receipt.StoreIconUrl.Length > 0)
                {
                    // The store icon is requested at 70 dp square, converted to pixels for this
                    // screen.
                    float width = ScreenMetrics.DpToPixels(70, _context);
                    Helpers.BeginDownloadingImageAsync(receipt.StoreIconUrl, imgView, true, progress_Bar, null, (int)width, (int)width);
                }
                else
                {
                    imgView.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
                    progress_Bar.Visibility = ViewStates.Invisible;
                }
    
                imgView = view.FindViewById<ImageView>(Resource.Id.ReceiptListRow_OrganizationIconImageView);
                // Clearing the drawable and making the view visible resets a recycled row before
                // the organization branch decides what to show.
                imgView.SetImageDrawable(null);
                imgView.Visibility = ViewStates.Visible;
                
                // Load organization icon
                if (receipt.ExpenseRecord != null && receipt.ExpenseRecord.OrganizationId != null && receipt.ExpenseRecord.OrganizationId.Length > 0)
                {
                    string url = "";
                    // On a miss the organization is loaded, its icon URL cached and downloaded at
                    // 30 dp square; an unknown organization hides the icon. On a hit the cached
                    // URL is downloaded directly.
                    if (!_organizationsIconUrl.TryGetValue(receipt.ExpenseRecord.OrganizationId, out url))
                    {
                        Organization organization = CoreFacade.Instance.GetOrganization(receipt.ExpenseRecord.OrganizationId);
                        if (organization != null)
                        {
                            // The cache key is the loaded organization's Id, which is what later
                            // lookups by OrganizationId are matched against.
                            _organizationsIconUrl.Add(organization.Id, organization.IconUrl);
                            float width = ScreenMetrics.DpToPixels(30, _context);
                            Helpers.BeginDownloadingImageAsync(organization.IconUrl, imgView, true, null, null, (int)width, (int)width);
                        }
                        else
                        {
                            imgView.Visibility = ViewStates.Gone;
                        }
                    }
                    else
                    {
                        float width = ScreenMetrics.DpToPixels(30, _context);
                        Helpers.BeginDownloadingImageAsync(url, imgView, true, null, null, (int)width, (int)width);
                    }
                }
                else
                {
                    imgView.Visibility = ViewStates.Gone;
                }

                // The expense lock icon shows only for a receipt whose expense record exists and
                // is locked; it is gone otherwise.
                imgView = view.FindViewById<ImageView>(Resource.Id.ReceiptListRow_ExpenseIsLockedImageView);
                if (receipt.ExpenseRecord != null)
                {
                    if (receipt.ExpenseRecord.IsLocked)
                    {
                        imgView.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        imgView.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    imgView.Visibility = ViewStates.Gone;
                }

                // Is locked?
                bool islocked = false;
                imgView = view.FindViewById<ImageView>(Resource.Id.ReceiptListRow_IsLockedImageView);
                // The core's lock state for this receipt also decides which sync icon is used
                // below.
                if (CoreFacade.Instance.IsLocked(receipt.Identifier, UploadType.Receipts))
                {
                    islocked = true;
                    imgView.Visibility = ViewStates.Visible;
                }
                else
                {
                    imgView.Visibility = ViewStates.Invisible;
                }

                // Should changes be synced?
                imgView = view.FindViewById<ImageView>(Resource.Id.ReceiptListRow_ShouldBeSyncedImageView);
                // Invisible keeps the icon's space in the layout, unlike Gone, so the row layout
                // does not shift when it changes.
                if (!receipt.IsChanged)
                {
                    imgView.Visibility = ViewStates.Invisible;
                }
                else
                {
	                imgView.Visibility = ViewStates.Visible;
	                // A locked receipt or one with identifier 0 gets the cached icon, in its light
	                // variant under dark mode and dark variant otherwise; any other changed
	                // receipt gets the online icon.
	                if (islocked || receipt.Identifier == 0) // Offline
	                {
	                	imgView.SetImageBitmap(Helpers.GetResourceBitmap(Helpers.IsDarkMode() ? Resource.Drawable.AppCachedLightSelector : Resource.Drawable.AppCachedDarkSelector));
	                }
	                else // Online
	                {
	                	imgView.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.AppOnlineSelector));
	                }
                }
                
                // Is receipts being proccessed?
                imgView = view.FindViewById<ImageView>(Resource.Id.ReceiptListRow_IsProcessingImageView);
                // The processing icon shows only while the receipt's status is PENDING.
                if (receipt.Status == StatusType.PENDING)
                {
                    imgView.Visibility = ViewStates.Visible;
                }
                else
                {
                    imgView.Visibility = ViewStates.Invisible;
                }
    
                return view;
            }
            catch (Exception e)
            {
                Utilities.WriteLine("Exception: {0}", e.Message);
            }
            // Reached only after an exception: the recycled view is returned as it was, or a fresh
            // unbound row when none was offered.
            return convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.ReceiptsListRow, parent, false);
        }
    } 
} 

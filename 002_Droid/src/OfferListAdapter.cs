/*
 * Binds Offer objects to rows of a list view and adds an int-value equality comparer for Java
 * Integer wrappers. GetView reuses a recycled row when one is given, then resets every styled part
 * of it (background, typefaces, logo, redemption icon), since a reused row still shows the
 * previous offer's state. The selection set is held by reference, so when the owning list adds or
 * removes positions and calls NotifyDataSetChanged, rows are shaded to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;


namespace com.torrolix.mobile.droid {
    public class OfferListAdapter : BaseAdapter<Offer> {
        protected IList<Offer> _items;
        protected Activity _context;
        protected const int DESCRIPTION_MAX_LENGTH = 75;
        /// <summary>
        /// Positions currently checked; the adapter only reads this set, and the caller changes it.
        /// </summary>
        protected HashSet<int> _selectedPositions;
        protected Color _my_color;
        protected Person _person;
        protected int _default_image_resid = Resource.Drawable.ImageBrokenOffer;

        public OfferListAdapter(IList<Offer> offers, Activity context, HashSet<int> selectedPositions)
            : base() {
            _items = offers;
            _context = context;
            _selectedPositions = selectedPositions;

			// Assumes the application context is this app's Application subclass; its colour is
			// used for the date text.
			_my_color = (_context.ApplicationContext as Application).ApplicationColor;

            // Person is read once here, and its Preferences set the date format for every row.
            _person = core.CoreFacade.Instance.Person;
        }

        public IList<Offer> Offers {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// Row ids are just positions, so an id is not tied to an offer once the list changes.
        /// </summary>
        public override long GetItemId(int position) {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent) {
            Offer offer = _items[position];

			View view = convertView;

			if (convertView == null) {
				view = _context.LayoutInflater.Inflate(Resource.Layout.OffersItem, null);
			}

			// Tag always holds the current position, because a recycled view may have been bound
			// to another row.
			view.Tag = position;
			
			// Both branches set a colour so that a reused row never keeps a highlight from a
			// different position.
			if (_selectedPositions.Contains(position)) {
                view.SetBackgroundColor(Color.LightGray);
            } else {
                view.SetBackgroundColor(Color.Transparent);
            }

			TextView tv;
			tv = view.FindViewById<TextView>(Resource.Id.list_item_offer_bottom_text);
			if (offer.Status == StatusType.NEW) {
				tv.SetTypeface(null, TypefaceStyle.BoldItalic);
			} else {
				tv.SetTypeface(null, TypefaceStyle.Normal);
			}
			tv.SetText(offer.Header, TextView.BufferType.Normal);

			tv = view.FindViewById<TextView>(Resource.Id.list_item_offers_center_text);
			if (offer.Status == StatusType.NEW) {
				tv.SetTypeface(null, TypefaceStyle.Italic);
			} else {
				tv.SetTypeface(null, TypefaceStyle.Normal);
			}
			string txt = offer.Text;
			// Texts longer than 75 characters are cut to 75 and get "..." added, so a
			// 100-character text shows as 78 characters; null shows as an empty string.
			if (txt != null && txt.Length > DESCRIPTION_MAX_LENGTH) {
				txt = offer.Text.Substring(0, DESCRIPTION_MAX_LENGTH);
				txt += "...";
			}
			tv.SetText(txt ?? "", TextView.BufferType.Normal);


			ProgressBar itemProgressBar = view.FindViewById(Resource.Id.progressBar) as ProgressBar;
			ImageView iv = view.FindViewById(Resource.Id.imageview) as ImageView;
			// The broken-image placeholder is shown first so a reused row never shows the previous
			// offer's logo while the download runs.
			iv.SetImageBitmap(Helpers.GetResourceBitmap(_default_image_resid, 0, 0));
			if (!String.IsNullOrEmpty(offer.StoreLogoUrl)) {
				// The logo is scaled to 70 dp, converted to pixels for this screen.
				float resizeTo = ScreenMetrics.DpToPixels(70f, _context);
				Helpers.BeginDownloadingImageAsync(offer.StoreLogoUrl, iv, true, itemProgressBar, null, (int)resizeTo, (int)resizeTo, null, null, false);
			} else {
				itemProgressBar.Visibility = ViewStates.Invisible;
			}

			// Redemption image
			iv = view.FindViewById<ImageView>(Resource.Id.imageview2);
			if (offer.Redemption == null) {
				iv.Visibility = ViewStates.Invisible;
			} else {
				iv.Visibility = ViewStates.Visible;
			}


			tv = (TextView)view.FindViewById(Resource.Id.list_item_offers_big_text);
			tv.SetText(Helpers.FormatDateTime(offer.DateCreated, _person.Preferences), TextView.BufferType.Normal);
			tv.SetTextColor(_my_color);

			return view;
        }

        public override int Count {
            get { return _items.Count(); }
        }

        public override Offer this[int index] {
            get { return _items[index]; }
        }
    }

    public class JavaLangIntegerComparer : IEqualityComparer<Java.Lang.Integer> {
        public bool Equals(Java.Lang.Integer x, Java.Lang.Integer y) {
            // Two wrappers are equal when their int values match; the hash is that same int, so
            // equal values always hash the same.
            return x.IntValue() == y.IntValue();
        }

        public int GetHashCode(Java.Lang.Integer obj) {
            return obj.IntValue();
        }
    }
}

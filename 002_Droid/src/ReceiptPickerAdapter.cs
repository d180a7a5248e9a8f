/*
 * Binds a list of receipts to list rows and opens a chosen receipt for viewing. Each row is filled
 * from the receipt with its description, amount, store name, local purchase time and a store icon,
 * which is either downloaded or replaced by a built-in empty icon. Rows whose receipt has a render
 * URL get a preview button, and the adapter itself is the click listener for every such button. On
 * click, a PDF receipt attachment is downloaded to a shareable URI and handed to an external
 * viewer. Any other receipt opens in a preview web view that the adapter creates once and keeps.
 * Items must be set before the list asks for Count, an item or a view.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using System.Linq;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Android.Content.PM;
using Android.OS;
using Android.Graphics;
using Android.Provider;
using Android.Media;
using Android.Net;
using Android.Graphics.Drawables;
using System.Text;

using Android.Hardware;
using Android.Database;

namespace com.torrolix.mobile.droid
{
    public class ReceiptPickerAdapter : Android.Widget.BaseAdapter<com.torrolix.mobile.core.BL.Receipt>, Android.Views.View.IOnClickListener
    {
        /// <summary>
        /// Stays null until Items is set, and Count, the indexer and GetView all read it directly.
        /// </summary>
        private List<com.torrolix.mobile.core.BL.Receipt> _items;
        private Activity _context;
        /// <summary>
        /// One preview view is shared by all rows; InPreview and ClosePreview report on it and
        /// close it.
        /// </summary>
        private WebViewWithSpinnerInDecoreView _previewView;
        
        public bool InPreview { get { return _previewView.InPreview(); } }

        public List<com.torrolix.mobile.core.BL.Receipt> Items { get { return _items; } set { _items = value; } }

        public ReceiptPickerAdapter(Activity context)
        {
            _context = context;
            _previewView = new WebViewWithSpinnerInDecoreView(_context);
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the id, so an id follows the slot rather than the receipt
            // when Items changes.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = this._items[position];

            // A recycled row is reused as is, so every visible field below is set again on each
            // call; otherwise the row would keep the previous receipt's values.
            var view = convertView ?? _context.LayoutInflater.Inflate(Resource.Layout.ReceiptPickerListItem, parent, false);

            view.Tag = position;

            var image = view.FindViewById<ImageView>(Resource.Id.StoreIconImageView);
            var progress = view.FindViewById<ProgressBar>(Resource.Id.StoreIconProgressBar);
            var amount = view.FindViewById<TextView>(Resource.Id.AmountTextView);
            var shop = view.FindViewById<TextView>(Resource.Id.StoreTextView);
            var dateTime =  view.FindViewById<TextView>(Resource.Id.DateTimeTextView);
            var preview = view.FindViewById<ImageView>(Resource.Id.PreviewImageButton);

            var description = view.FindViewById<TextView>(Resource.Id.DescriptionTextView);
            description.Text = item.Description;

            amount.Text = item.AmountFormatted;
            shop.Text = (item.StoreName == null ? StringResourceAccessor.GetString("NO_STORE") : item.StoreName);
            // A missing purchase time falls back to DateTime.MinValue before local conversion, so
            // the row still gets a formatted date.
            dateTime.Text = Helpers.FormatDateTime(Utilities.ToLocalTime(item.PurchaseDateTime ?? DateTime.MinValue), CoreFacade.Instance.Person.Preferences);

            if (string.IsNullOrEmpty(item.ReceiptRenderUrl))
            {
                preview.Visibility = ViewStates.Gone;
            }
            else
            {
                preview.Visibility = ViewStates.Visible;
                // The tag carries the receipt and this row's progress bar, so the single OnClick
                // can tell which row was tapped. A recycled row gets a fresh tag here.
                preview.Tag = new ItemHolder<Receipt>() { Item = item, ProgressBar = progress };
                preview.SetOnClickListener(this);
            }

            if (item.StoreIconUrl != null && item.StoreIconUrl.Length > 0)
            // we need to get stre icon
            {
                // The icon is requested at the pixel size that matches 70 dp on this screen, for
                // both width and height.
                float imageSize = ScreenMetrics.DpToPixels(70, _context);
                
                Helpers.BeginDownloadingImageAsync(
                        item.StoreIconUrl, image,
                        true,
                        progress, null,
                        (int)imageSize, (int)imageSize,
                        null,
                        (ImageView)null, false);
            }
            else
            // we need to use empty store icon
            {  
                image.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.StoreIconEmpty, 0, 0));
                // No download runs for the empty icon, so the spinner is hidden. It stays
                // Invisible rather than Gone, so the layout keeps its space.
                progress.Visibility = ViewStates.Invisible;
            }

            return view;
        }

        /// <summary>
        /// Recycles the bitmap behind the view's drawable, if it has one, and returns the same
        /// view.
        /// </summary>
        ImageView RecycleImageResource(ImageView iv)
        {
            BitmapDrawable bmpDrawable = iv.Drawable as BitmapDrawable;
            if (bmpDrawable != null)
            {
                Bitmap bmp = bmpDrawable.Bitmap;
                if (bmp != null)
                    bmp.Recycle();
            }

            return iv;
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override Receipt this[int index]
        {
            get { return _items[index]; }
        }

        /// <summary>
        /// Derives from Java.Lang.Object because View.Tag only holds Java objects.
        /// </summary>
        public class ItemHolder<T> : Java.Lang.Object
        {
            private T _item;
            public T Item{ get {return _item; } set { _item = value; } }

            private ProgressBar _progressBar;
            public ProgressBar ProgressBar { get { return _progressBar; } set { _progressBar = value; } }
        }

        public void ClosePreview()
        {
            _previewView.Close();
        }

        public async void OnClick(View v)
        {
            // Only preview buttons with a render URL get this listener, and GetView always gives
            // those buttons an ItemHolder tag first.
            var holder = (v.Tag as ItemHolder<Receipt>);
            Receipt  item = holder.Item;

            // Only the first attachment of type RECEIPT decides how the receipt opens; if there is
            // none, the click does nothing.
            Content c = item.Content.FirstOrDefault(x => x.Type == Content.AttachmentType.RECEIPT);
            if (c == null) 
                return ;

            if (c.ContentType == "application/pdf")
            {
                //  save pdf file to the share storage 
                //  download file into the cache folder
                Android.Net.Uri sharedUri = 
                    await Utilities.GetImageAsync<Android.Net.Uri >
                        (
                            item.ReceiptRenderUrl,
                            false,
                            new LocalContentUriConverter(StringResourceAccessor.GetString("SHARE_NAME_RECEIPT") + ".pdf")
                        );

                //  show file in the external pdf viewer using Intent
                //  http://stackoverflow.com/questions/14618913/open-pdf-using-the-default-pdf-viewer
                try
                {
                    // A null intent means no app can show the PDF. The same toast appears as for
                    // ActivityNotFoundException, and other start failures are only logged.
                    var intent = Helpers.CreateChooserIntent(sharedUri.ToString(), "application/pdf", Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, _context.PackageName, _context);
                    try
                    {
                        if (intent != null)
                            _context.StartActivity(intent);
                        else
                        {
                            Toast.MakeText(_context, StringResourceAccessor.GetString("NO_PDF_VIEWER"), ToastLength.Short).Show();
                        }
                    }
                    catch (ActivityNotFoundException)
                    {
                        Toast.MakeText(_context, StringResourceAccessor.GetString("NO_PDF_VIEWER"), ToastLength.Short).Show();
                    }
                    catch (Exception e)
                    {
                        Utilities.WriteLine(StringResourceAccessor.GetString("ERROR") + " :" + e.Message);
                    }
                }
                catch
                {
                }
                return;
            }

            // Receipts that are not PDFs are shown from their render URL in the shared preview
            // view.
            _previewView.Show(item.ReceiptRenderUrl);
            return;
        }
    }
}

/*
 * Turns picked or photographed images into receipt and attachment content of the expense or
 * receipt being edited. PrepareImageAndAddToContent reads the rotation from EXIF data and decodes
 * the file, scaled down when compressing. It re-encodes the image as JPEG, writes it back to a
 * file and passes it on to AddContentToVerification. That method updates or adds the matching
 * Content in the container's list and starts OCR for receipt images. Before saving,
 * PrepareContentDataBeforeSave reads a content's file into Base64 Data on a background thread.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using static com.torrolix.mobile.core.BL.Content;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using Java.Lang;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Uri = Android.Net.Uri;

namespace com.torrolix.mobile.droid
{
    public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, View.IOnTouchListener, AdapterView.IOnItemClickListener
    {
        /// <summary>
        /// Returns the thumbnail only for ATTACHMENT images and null otherwise, and also returns
        /// null on failure. With compress false the image is decoded at full size and no file is
        /// rewritten.
        /// </summary>
        private Bitmap PrepareImageAndAddToContent(string imagePath, AttachmentType type, bool compress = true, bool fixRotation = true, bool photoWasTaken = true)
        {
            try
            {
                // The screen is marked changed before any work, so even a failed preparation
                // leaves it dirty.
                SetDirty();

                Bitmap thumbnail = null;

                int orientation = 0;

                if (fixRotation)
                {
                    Android.Media.ExifInterface exif = new Android.Media.ExifInterface(imagePath);
                    Android.Media.Orientation orient = (Android.Media.Orientation)exif.GetAttributeInt("Orientation", 0);

                    // A photo taken with the newer camera screen defaults to 90 degrees, and an
                    // EXIF rotate tag overrides that. For example, EXIF Rotate180 gives 180, while
                    // an unrotated tag keeps 90 for such a photo and 0 for a picked file.
                    orientation = !_useOldPhotoActivity && photoWasTaken ? 90 : 0;

                    if (orient == Android.Media.Orientation.Rotate270)
                        orientation = 270;
                    else if (orient == Android.Media.Orientation.Rotate180)
                        orientation = 180;
                    else if (orient == Android.Media.Orientation.Rotate90)
                        orientation = 90;
                }

                // The thumbnail is made from the original file, before the code below overwrites
                // it.
                if (type == AttachmentType.ATTACHMENT)
                    thumbnail = CreateThumbnail(imagePath, type, photoWasTaken);

                var options = new BitmapFactory.Options();
                // A bounds-only decode fills OutWidth and OutHeight without allocating pixels and
                // returns null, which the using block accepts. The sample size is then computed
                // from these bounds against 1080 by 1920.
                options.InJustDecodeBounds = true;
                using (var imageStream = BitmapFactory.DecodeFile(imagePath, options)){}
                options.InJustDecodeBounds = false;
                options.InPurgeable = true;

                if (compress)
                    options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, 1080, 1920);
                else
                    options.InSampleSize = 1;

                Bitmap image = BitmapFactory.DecodeFile(imagePath, options);

                // The rotation is baked into the pixels; the JPEG re-encoded below carries no EXIF
                // orientation, so later reads see the image upright.
                if (fixRotation)
                {
                    if (orientation != 0)
                        image = ImageUtils.RotateImage(image, orientation);
                }
                
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                image.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);

                // The pixels are freed once they are encoded; from here on only temp holds the
                // image.
                image.Recycle();
                image.Dispose();

                byte[] temp = ms.ToArray();
                
                // Receipt images go to the one file kept in _photoAbsolutePath, while other types
                // overwrite the source file at imagePath in place.
                if (compress)
                {
                    Java.IO.File newFile = null;

                    if (type == AttachmentType.RECEIPT_VERIFICATION || type == AttachmentType.RECEIPT)
                    {
                        // The first receipt image sets the path: the source's file name inside the
                        // app's private SparaKvittotPictures folder. Later receipt images reuse
                        // that path and replace the earlier file.
                        if (string.IsNullOrEmpty(_photoAbsolutePath))
                        {
                            Java.IO.File folder = new Java.IO.File(ApplicationContext.FilesDir, "SparaKvittotPictures");

                            if (!folder.Exists())
                                folder.Mkdirs();

                            Java.IO.File file = new Java.IO.File(folder, System.IO.Path.GetFileName(imagePath));
                            if (file.Exists())
                                file.Delete();

                            _photoAbsolutePath = file.AbsolutePath;
                        }

                        newFile = new Java.IO.File(_photoAbsolutePath);

                        if (newFile.Exists())
                            newFile.Delete();
                        else
                            newFile.CreateNewFile();
                    }
                    else
                    {
                        newFile = new Java.IO.File(imagePath);

                        if (newFile.Exists())
                            newFile.Delete();

                        newFile.CreateNewFile();
                    }
                    
                    // An exception while writing goes to the general catch below and shows a
                    // toast.
                    Java.IO.FileOutputStream fileOutput = new Java.IO.FileOutputStream(newFile);

                    fileOutput.Write(temp);

                    fileOutput.Close();
                    fileOutput.Dispose();
                }
                
                ms.Dispose();

                System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced, false);

                // The content records imagePath as its file name, even when the bytes were written
                // to _photoAbsolutePath.
                AddContentToVerification(temp, type, imagePath);

                return type == AttachmentType.ATTACHMENT ? thumbnail : null;

            }
            catch (OutOfMemoryError ex)
            {
                // Running out of memory closes the screen with the result code below instead of
                // showing a toast.
                System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced, false);

                // force exit
                SetResult((Result)100);
                Finish();

                return null;
            }
            catch (System.Exception e)
            {
                Toast.MakeText(this, string.Format("Unable to prepare image: {0}", e.Message), ToastLength.Long).Show();

                return null;
            }
        }

        /// <summary>
        /// Prefers the small thumbnail embedded in the EXIF data, and only without one decodes the
        /// file itself, sampled against 60 by 106. It applies the same rotation rule, but
        /// photoWasTaken defaults to false here.
        /// </summary>
        private Bitmap CreateThumbnail(string imagePath, AttachmentType type, bool photoWasTaken = false)
        {
            byte[] temp = null;
            Bitmap thumbnail = null;
            int orientation = !_useOldPhotoActivity && photoWasTaken ? 90 : 0;
            Android.Media.ExifInterface exif = new Android.Media.ExifInterface(imagePath);
            Android.Media.Orientation orient = (Android.Media.Orientation)exif.GetAttributeInt("Orientation", 0);

            if (orient == Android.Media.Orientation.Rotate270)
                orientation = 270;
            else if (orient == Android.Media.Orientation.Rotate180)
                orientation = 180;
            else if (orient == Android.Media.Orientation.Rotate90)
                orientation = 90;

            if (exif.HasThumbnail)
                temp = exif.GetThumbnail();

            if (temp != null)
            {
                thumbnail = BitmapFactory.DecodeByteArray(temp, 0, temp.Length);

                if (orientation != 0)
                    thumbnail = ImageUtils.RotateImage(thumbnail, orientation);

                return thumbnail;
            }

            if (thumbnail == null)
            {
                var options = new BitmapFactory.Options();
                options.InJustDecodeBounds = true;
                using (var imageStream = BitmapFactory.DecodeFile(imagePath, options)) { }
                options.InJustDecodeBounds = false;
                options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, 60, 106);
                options.InPurgeable = true;

                thumbnail = BitmapFactory.DecodeFile(imagePath, options);

                if (orientation != 0)
                    thumbnail = ImageUtils.RotateImage(thumbnail, orientation);
            }

            return thumbnail;
        }

        /// <summary>
        /// The list is either the expense's ReceiptVerification content or the receipt's own
        /// content, depending on _containerType, and is created on first use.
        /// </summary>
        private void AddContentToVerification(byte[] image, AttachmentType type, string imagePath)
        {
            Utilities.WriteLine("Adding content {0} to verification {1}", imagePath, type.ToString());

            List<Content> ContentList = null;
            
            if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
            {
                if (_record.ReceiptVerification.Content == null)
                    _record.ReceiptVerification.Content = ContentList = new List<Content>();
                else
                    ContentList = _record.ReceiptVerification.Content;
            }

            if (_containerType == CustomFieldContainerType.RECEIPT)
            {
                if (_receipt.Content == null)
                    _receipt.Content = ContentList = new List<Content>();
                else
                    ContentList = _receipt.Content;
            }

            if (type == AttachmentType.RECEIPT_VERIFICATION || type == AttachmentType.RECEIPT)
            {
                // A receipt container keeps its image as RECEIPT and an expense as
                // RECEIPT_VERIFICATION. Only one such entry may exist, since SingleOrDefault
                // throws when it finds two.
                AttachmentType type_to_find = _containerType == CustomFieldContainerType.RECEIPT ? AttachmentType.RECEIPT : AttachmentType.RECEIPT_VERIFICATION;
                Content content = ContentList.SingleOrDefault(c => c.Type == type_to_find);

                if (content != null)
                {
                    // Cached bitmaps under the old urls are dropped and Url is cleared, so the
                    // content now refers to the new local file.
                    Application.TheApplication.BmpCache.InvalidateEntry(content.Url);
                    Application.TheApplication.BmpCache.InvalidateEntry(content.ShareUrl);
                    Application.TheApplication.BmpCache.InvalidateEntry(content.ThumbnailUrl);

                    content.FileName = imagePath;
                    content.ContentType = "image/jpeg";
                    content.Type = type;
                    content.Url = null;
                }
                else
                {
                    // A new receipt image gets a fixed Identifier and is flagged as created by the
                    // customer.
                    content = new Content()
                    {
                        FileName = imagePath,
                        ContentType = "image/jpeg",
                        Type = type,
                        Identifier = -999, 
                        IsCustomerCreated = true
                    };

                    ContentList.Add(content);
                }

                // OCR starts for every new or replaced receipt image.
                StartOCR(content, false, !_newExpense, true);

                _receiptHasImage = true;
            }
            else if (type == AttachmentType.ATTACHMENT)
            {
                // Attachments are matched by the identifier of the holder being edited. A new one
                // is added as the holder's own Content object; an existing one is pointed at the
                // new file and flagged IsChanged.
                var content = ContentList.SingleOrDefault(c => c.Identifier == _currentAttachmentHolder.Content.Identifier);
                 
                if (content == null)
                {
                    _currentAttachmentHolder.Content.FileName = imagePath;
                    _currentAttachmentHolder.Content.ContentType = "image/jpg";
                    _currentAttachmentHolder.Content.Type = AttachmentType.ATTACHMENT;
                    _currentAttachmentHolder.Content.Url = null;
                    _currentAttachmentHolder.Content.ThumbnailUrl = null;

                    ContentList.Add(_currentAttachmentHolder.Content);
                }

                if (content != null)
                {
                    Application.TheApplication.BmpCache.InvalidateEntry(content.Url);
                    Application.TheApplication.BmpCache.InvalidateEntry(content.ShareUrl);
                    Application.TheApplication.BmpCache.InvalidateEntry(content.ThumbnailUrl);

                    content.FileName = imagePath;
                    content.ContentType = "image/jpeg";
                    content.IsChanged = true;
                    content.Url = null;
                    content.ThumbnailUrl = null;
                }
            }
        }

        /// <summary>
        /// Reads the file named by FileName at full size, re-encodes it as JPEG at quality 100 and
        /// stores it Base64 in Data, then deletes the file when deleteFile is true. A missing name
        /// or file still returns true with Data unchanged. Any exception shows a toast on the UI
        /// thread and returns false.
        /// </summary>
        private async Task<bool> PrepareContentDataBeforeSave(Content content, bool deleteFile = true)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Offload prep work to background thread to improve perf
            await Task.Run(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(content.FileName))
                    {
                        Java.IO.File file = new Java.IO.File(content.FileName);
                        if (file.Exists())
                        {
                            Android.Media.ExifInterface exif = new Android.Media.ExifInterface(content.FileName);
                            int orientation = exif.GetAttributeInt("Orientation", 0);

                            var options = new BitmapFactory.Options();
                            options.InJustDecodeBounds = false;
                            options.InPurgeable = true;

                            Bitmap image = BitmapFactory.DecodeFile(content.FileName, options);

                            
                            System.IO.MemoryStream ms = new System.IO.MemoryStream();
                            image.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);

                            image.Recycle();
                            image.Dispose();

                            byte[] temp = ms.ToArray();

                            content.Data = System.Convert.ToBase64String(temp);

                            // A blocking forced collection, run on the worker thread.
                            System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced, true);

                            if (deleteFile)
                                file.Delete();
                        }
                    }

                    tcs.SetResult(true);
                }
                catch (System.Exception ex)
                {
                    RunOnUiThread(() => Toast.MakeText(this, string.Format("Unable to prepare image: {0}", ex.Message), ToastLength.Short).Show());
                    tcs.SetResult(false);
                }
            });
            // The result was already set inside the worker, so this await completes at once.
            return await tcs.Task;
        }
    }
}

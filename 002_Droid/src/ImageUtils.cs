/*
 * Collects static bitmap and file helpers. They read EXIF rotation and turn it, or a display
 * rotation, into degrees; rotate, stack and crop bitmaps to a circle or bottom strip; compute
 * decode sample sizes; resolve a content URI to a file path, copying into the cache directory when
 * needed; and scale a drawable's bounds. RotateImage and CombineImages recycle and dispose bitmaps
 * they receive, so callers must not use those inputs afterwards. The sample-size helpers expect
 * options already filled by a bounds-only decode.
 */
using System;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Content.Res;
using Android.Database;
using Android.Provider;
using Android.Views;
using Android.Net;
using Java.IO;
using Java.Lang;

using com.torrolix.mobile.core;
namespace com.torrolix.mobile.droid
{
	public class ImageUtils
	{
		public static int GetOrientationFromExifMetadata(string filename)
		{
            // Stays 0 when EXIF data cannot be read, so callers then treat the image as unrotated.
            int current_orientation = 0;

            //Set up the camera properties
            try
            {
                //Read the exif data
                ExifInterface exif = new ExifInterface(filename);
                // A missing tag defaults to Normal, which maps to 0 degrees.
                int rawOrientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);
                current_orientation = ExifOrientationToDegrees(rawOrientation);
                
            }
            catch (IOException e)
            {
				// An IOException while reading metadata is only logged, and 0 is returned.
				Utilities.WriteLine("Exception: "+e.Message);
            }

			return current_orientation;
		}

		//Function to convert from exif to degrees
		private static int ExifOrientationToDegrees(int exifOrientation)
		{
            // Only the three pure rotation codes map to degrees; flipped, transposed and unknown
            // codes all yield 0.
            if (exifOrientation == (int)Android.Media.Orientation.Rotate90)
            {
                return 90;
            }
            else if (exifOrientation == (int)Android.Media.Orientation.Rotate180)
            {
                return 180;
            }
            else if (exifOrientation == (int)Android.Media.Orientation.Rotate270)
            {
                return 270;
            }
            else
            {
                return 0;
            }
		}

		//Function to convert from display orientation to degrees
		public static int DisplayOrientationToDegrees(SurfaceOrientation orientation)
		{
            // Any value other than the first three, including Rotation270, falls through to 270.
            switch (orientation)
            {
                case SurfaceOrientation.Rotation0:
                    return 0;
                case SurfaceOrientation.Rotation90:
                    return 90;
                case SurfaceOrientation.Rotation180:
                    return 180;
                default:
                    return 270;
            }
		}
		public static Bitmap RotateImage(Bitmap sourceBitmap, int orientation)
		{
			Bitmap rotated = null;
			const int start_x = 0;
			const int start_y = 0;
			var width = sourceBitmap.Width;
			var height = sourceBitmap.Height;

			//Matrix info
			Matrix matrix = new Matrix();
			// An orientation of 0 leaves the matrix as identity.
			if (orientation != 0)
			{
				matrix.PreRotate(orientation);
			}

			/*Code copied from http://developer.android.com/reference/android/media/ExifInterface.html */
			rotated = Bitmap.CreateBitmap(sourceBitmap, start_x, start_y, width, height, matrix, true);
			// CreateBitmap can hand back the very same instance when no transform is applied;
			// freeing it then would destroy the result, so the source is recycled only when a new
			// bitmap was made.
			if (sourceBitmap != rotated)
			{
                sourceBitmap.Recycle();
                sourceBitmap.Dispose();
			}
			return rotated;
		}
        
        /// <summary>
        /// Stacks c above s in a new ARGB bitmap as wide as the wider input and as tall as both
        /// together; e.g. 100x50 over 80x30 gives 100x80. Both inputs are recycled and disposed
        /// afterwards.
        /// </summary>
        public static Bitmap CombineImages(Bitmap c, Bitmap s)
        {
            int width = 0;
            int height = 0;
            if (c.Width > s.Width)
            {
                width = c.Width;
                height = c.Height + s.Height;
            }
            else
            {
                width = s.Width;
                height = c.Height + s.Height;
            }

            Bitmap dest = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);

            Canvas comboImage = new Canvas(dest);

            // The identity matrix draws c at the top-left; s goes directly below at y = c.Height,
            // and the narrower input leaves the rest of its band transparent.
            comboImage.DrawBitmap(c,  new Matrix(), null);
            comboImage.DrawBitmap(s, 0f, (float)c.Height, null);
            
            c.Recycle();
            c.Dispose();
            s.Recycle();
            s.Dispose();

            return dest;
        }
        
        /// <summary>
        /// Picks a sample size from a single ratio: when the image is larger than requested, it
        /// divides the shorter side by its matching requested side and rounds. For example,
        /// 4000x3000 for 1000x1000 uses height, giving 3000/1000 = 3, which need not be a power of
        /// two.
        /// </summary>
        public static int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
		{
			// Raw height and width of image
			int height = options.OutHeight;
			int width = options.OutWidth;
			int inSampleSize = 1;

			if (height > reqHeight || width > reqWidth)
			{
				// Calculate ratios of height and width to requested height and width
                if (width > height)
                {
                    inSampleSize = (int)System.Math.Round((float)height / (float)reqHeight);
                } 
                else
                {
				    inSampleSize = (int)System.Math.Round((float)width / (float)reqWidth);
                }
			}

			return inSampleSize;
		}

		/// <summary>
		/// Returns the largest power of two that still leaves half the image strictly larger than
		/// the request in both dimensions; images already within the request get 1. E.g. 2048x1536
		/// for 500x500: halves 1024x768 pass at 1, and 768/2 = 384 fails at 2, so 2.
		/// </summary>
		public static int CalculateInSampleSize2(BitmapFactory.Options options, int reqWidth, int reqHeight)
		{
			// Raw height and width of image
			int height = options.OutHeight;
			int width = options.OutWidth;
			int inSampleSize = 1;

			if (height > reqHeight || width > reqWidth)
			{
				//Calculate the sample size when the sample is a multiple of 2
				int halfHeight = height / 2;
				int halfWidth = width / 2;
				// Calculate the largest inSampleSize value that is a power of 2 and keeps both
				// height and width larger than the requested height and width.
				while ((halfHeight / inSampleSize) > reqHeight && (halfWidth / inSampleSize) > reqWidth)
				{
					inSampleSize *= 2;
				}
			}
			return inSampleSize;
		}

        /// <summary>
        /// Gets the path to image.
        /// </summary>
        /// <returns>The path to image.</returns>
        /// <param name="uri">URI.</param>
        public static string GetPathToImage(Android.Net.Uri uri, Activity activity)
        {
            // Stays null when neither the media query nor the fallback copy yields a path.
            string path = null;

            try
            {

                // The projection contains the columns we want to return in our query.
                string[] projection = new string[] { MediaStore.Images.ImageColumns.Data };
                // Asks the content provider for the file-path column of the URI.
                using (ICursor cursor = activity.ManagedQuery(uri, projection, null, null, null))
                {
                    if (cursor != null)
                    {
                        var columnIndex = cursor.GetColumnIndexOrThrow(MediaStore.Images.ImageColumns.Data);
                        // Only the first row is read.
                        cursor.MoveToFirst();
                        path = cursor.GetString(columnIndex);
                    }
                    else if (uri.ToString().Contains("file:"))
                    {
                        // A null cursor with a file: URI means the URI already carries the path.
                        path = uri.Path;
                    }
                }
            }
            catch (System.Exception)
            {
                //Let's try other method
                string filename = GetFileName(uri);

                // Any exception above, such as a provider lacking the column for
                // GetColumnIndexOrThrow, leads here. The content is copied into the activity's
                // cache directory under the URI's last path segment, and that copy's path is
                // returned.
                if (!string.IsNullOrEmpty(filename))
                {
                    // An older cache file with the same name is overwritten by the copy.
                    File tempFile = new File(activity.CacheDir + File.Separator + filename);
                    ImageUtils.Copy(activity, uri, tempFile);

                    path = tempFile.AbsolutePath;
                }

            }

            //Return
            return path;
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <returns>The file name.</returns>
        /// <param name="uri">URI.</param>
        public static string GetFileName(Android.Net.Uri uri)
        {
            // Returns the text after the last slash of the URI path, or null for a null URI or a
            // path without a slash; e.g. /external/images/media/42 gives 42.
            if (uri == null) { return null; }

            string fileName = null;
            string path = uri.Path;
            int cut = path.LastIndexOf('/');

            if (cut != -1)
            {
                fileName = path.Substring(cut + 1);
            }

            return fileName;
        }

        /// <summary>
        /// Copy the specified context, srcUri and dstFile.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="srcUri">Source URI.</param>
        /// <param name="dstFile">Dst file.</param>
        public static void Copy(Context context, Android.Net.Uri srcUri, File dstFile)
        {
            // Streams the content behind srcUri into dstFile; an IOException is swallowed, so
            // callers can only tell failure by inspecting the file.
            try
            {
                System.IO.Stream inputStream = context.ContentResolver.OpenInputStream(srcUri);
                // A null stream ends the copy before dstFile is opened, so no file is written.
                if (inputStream == null) return;
                OutputStream outStream = new FileOutputStream(dstFile);
                CopyStream(inputStream, outStream);
                inputStream.Close();
                outStream.Close();
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Copies the stream.
        /// </summary>
        /// <param name="iStream">Input stream.</param>
        /// <param name="oStream">OS stream.</param>
        public static void CopyStream(System.IO.Stream iStream, OutputStream oStream)
        {
            // Copies in 4 KB chunks until Read returns 0, then flushes and closes both streams;
            // any exception is swallowed, leaving whatever was written so far.
            try
            {
                int length = 0;
                var buffer = new byte[4096];

                do
                {
                    length = iStream.Read(buffer, 0, buffer.Length);
                    if (length > 0)
                    {
                        oStream.Write(buffer, 0, length);
                    }
                }
                while (length > 0);

                oStream.Flush();
                iStream.Close();
                oStream.Close();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Scales bmp to a radius-by-radius square, without filtering, unless it already has that
        /// size. It then draws it through a filled circle so only pixels inside the circle remain,
        /// on a transparent background.
        /// </summary>
        public static Bitmap GetCroppedBitmap(Bitmap bmp, int radius)
        {
            Bitmap sbmp;

            if (bmp.Width != radius || bmp.Height != radius)
                sbmp = Bitmap.CreateScaledBitmap(bmp, radius, radius, false);
            else
                sbmp = bmp;

            Bitmap output = Bitmap.CreateBitmap(sbmp.Width,
                                                      sbmp.Height, Bitmap.Config.Argb8888);

            Canvas canvas = new Canvas(output);

            Paint paint = new Paint();
            Rect rect = new Rect(0, 0, sbmp.Width, sbmp.Height);

            paint.AntiAlias = true;
            paint.FilterBitmap = true;
            paint.Dither = true;
            // Clears the output to fully transparent before the mask is drawn.
            canvas.DrawARGB(0, 0, 0, 0);

            paint.Color = Color.ParseColor("#BAB399");
            // The centre is half the side (integer division) plus 0.7 and the radius half the
            // width plus 0.1; e.g. a 100 px side gives centre (50.7, 50.7) and radius 50.1.
            canvas.DrawCircle(sbmp.Width / 2+0.7f, sbmp.Height / 2+0.7f,
                              sbmp.Width / 2+0.1f, paint);

            // SrcIn keeps the bitmap's pixels only where the circle was drawn and takes their
            // colour from the bitmap, so the mask colour itself never shows.
            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));

            canvas.DrawBitmap(sbmp, rect, rect, paint);



            return output;
        }
        
        /// <summary>
        /// Copies the bitmap into a same-size ARGB bitmap with the canvas clipped to a centred
        /// circle whose radius is half the shorter side; e.g. 200x100 gives centre (100, 50) and
        /// radius 50.
        /// </summary>
        public static Bitmap GetBitmapClippedCircle(Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            Bitmap outputBitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);

            Path path = new Path();
            path.AddCircle(((float)(width / 2)), ((float)(height / 2)), (float)System.Math.Min((width / 2), (height / 2)), Path.Direction.Ccw);  

            Canvas canvas = new Canvas(outputBitmap);
            canvas.ClipPath(path);
            canvas.DrawBitmap(bitmap, 0, 0, null);
            return outputBitmap;
        }

        /// <summary>
        /// Keeps the bottom strip whose height is width / ratio; e.g. width 800 and ratio 2 draw
        /// the lowest 400 rows into an 800x400 bitmap.
        /// </summary>
        public static Bitmap GetBitmapClippedBottom(Bitmap bitmap, double ratio)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            double outHeight = bitmap.Width / ratio;

            Bitmap outputBitmap = Bitmap.CreateBitmap(width, (int)outHeight, Bitmap.Config.Argb8888);

            Utilities.WriteLine(string.Format("Clip bottom image with size {0}", outHeight));
             
            Canvas canvas = new Canvas(outputBitmap);
            canvas.DrawBitmap(bitmap, new Rect(0,height - (int)outHeight, width, height), new Rect(0,0,width, (int)outHeight), null);
            return outputBitmap;
        }

        public static Android.Graphics.Drawables.Drawable ScaleDrawable(Android.Graphics.Drawables.Drawable drawable, int width, int height)
        {
            int drawableWidth = drawable.IntrinsicWidth;
            int drawableHeight = drawable.IntrinsicHeight;

            // Fits by width when the width differs from the target more than the height does,
            // otherwise by height. For example, 100x50 into 300x80 gives 200 - 30 > 0, so the
            // scale is 3 and the bounds are 300x150.
            float scale = ((float)(System.Math.Abs(drawableWidth - width) - System.Math.Abs(drawableHeight - height))) > 0f ? (float)width / (float)drawableWidth : (float)height / (float)drawableHeight;

            Rect mBounds = new Rect(0, 0, (int)(scale * drawableWidth), (int)(scale * drawableHeight));

            // Only the bounds change; the same drawable instance is returned.
            drawable.SetBounds(mBounds.Left, mBounds.Top, mBounds.Right, mBounds.Bottom);
            return drawable;

        }
	}
}

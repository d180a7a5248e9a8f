/*
 * Decodes image bytes or image files into Android bitmaps, downsampling when a target width or
 * height is set. It also offers a converter that returns raw bytes unchanged. BitmapConverter
 * first reads only the image bounds. If the image exceeds the target in either dimension, it
 * decodes again with a power-of-two sample size from ImageUtils.CalculateInSampleSize2; otherwise
 * it decodes at full size. Both Convert overloads follow the same path and log the resulting size
 * when decoding succeeds.
 */
using System;
using System.IO;
using com.torrolix.mobile.core;
using Android.OS;
using Android.Graphics;


namespace com.torrolix.mobile.droid
{
    public class BitmapConverter : IImageConverter<Bitmap>
    {
		/// <summary>
		/// Target size in pixels; when both are zero or less, downsampling is skipped entirely.
		/// </summary>
		int width;
		int height;
		string url;

        public BitmapConverter(int w, int h, string url = "")
        {
            this.width = w;
            this.height  = h;
			this.url = url;

        }

        #region IImageConverter implementation

        public Bitmap Convert(byte[] data)
        {
            Bitmap image = null;
			// Either bound being positive enables the bounds check; a zero bound then makes any
			// image count as larger than it in that dimension, since OutWidth > 0 holds for every
			// decodable image.
			if (this.width > 0 || this.height > 0)
			{
				var options = new BitmapFactory.Options {InJustDecodeBounds = true};
				//first decode with inJustDecodeBounds=true to check dimensions
				using (BitmapFactory.DecodeByteArray(data, 0, data.Length, options))
				{
				}
				//Calculate inSampleSize
				if (options.OutWidth > this.width || options.OutHeight > this.height)
				{
					// The same options object is reused, so the second pass decodes real pixels at
					// the computed sample size; e.g. 4000x3000 for a 1000x1000 target: halves
					// 2000x1500 both exceed 1000, so sample 2, then 1000/750 fails, giving a
					// 2000x1500 bitmap.
					options.InJustDecodeBounds = false;
					options.InPurgeable = true;
					options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, width, height);
					image = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
				}
				else
				{
					// The image already fits, so it is decoded at full resolution without options.
					image = BitmapFactory.DecodeByteArray(data, 0, data.Length);
				}
			}
			else
			{
				image = BitmapFactory.DecodeByteArray(data, 0, data.Length);
			}
            // Decoding yields null for data it cannot read; null is then returned without logging.
            if (image != null)
            {
                Utilities.WriteLine(string.Format("Creating bitmap: {0} - {1}", image.GetBitmapInfo().Width, image.GetBitmapInfo().Height));
            }
            return image;
        }

		public Bitmap Convert(string fileName)
        {
            Bitmap image = null;
			if (this.width > 0 || this.height > 0)
			{
				var options = new BitmapFactory.Options {InJustDecodeBounds = true};
				//first decode with inJustDecodeBounds=true to check dimensions
				using (BitmapFactory.DecodeFile(fileName, options))
				{
				}
				//Calculate inSampleSize
				if (options.OutWidth > this.width || options.OutHeight > this.height)
				{
					options.InJustDecodeBounds = false;
					options.InPurgeable = true;
					options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, width, height);
					image = BitmapFactory.DecodeFile(fileName, options);
				}
				else
				{
					image = BitmapFactory.DecodeFile(fileName);
				}
			}
			else
			{
				image = BitmapFactory.DecodeFile(fileName);
			}
            if (image != null)
            {
                Utilities.WriteLine(string.Format("Creating bitmap: {0} - {1}", image.GetBitmapInfo().Width, image.GetBitmapInfo().Height));
            }
			return image;
        }

        #endregion
    }

    /// <summary>
    /// Returns image data as raw bytes: byte input comes back as the same array, and file input is
    /// read from disk.
    /// </summary>
    public class PassThroughConverter : IImageConverter<byte[]>
    {
        #region IImageConverter implementation

        public byte[] Convert(byte[] data)
        {
            return data;
        }

		public byte[] Convert(string fileName)
        {
            // Sizes the array from the file length, then fills it from the start of the stream.
            FileStream fileStream = System.IO.File.OpenRead(fileName);
            byte[] data = new byte[fileStream.Length];
            fileStream.Read(data, 0, (int)fileStream.Length);
            return data;
        }

        #endregion
    }
}

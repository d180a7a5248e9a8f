// Stand-in for Org.Opencv.Imgcodecs (writes a matrix's picture to a file).
using System.IO;
using Org.Opencv.Core;

namespace Org.Opencv.Imgcodecs
{
	public class Imgcodecs : Java.Lang.Object
	{
		public static bool Imwrite(string filename, Mat img)
		{
			if (img == null || img.Empty()) return false;
			// The source's encoded bytes are written whatever the file's extension, while OpenCV
			// encodes by the extension.
			var bytes = img.Picture;
			if (bytes == null)
			{
				var ms = new MemoryStream();
				global::Android.Graphics.Bitmap.CreateBitmap(img.Width(), img.Height(), global::Android.Graphics.Bitmap.Config.Argb8888).Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, ms);
				bytes = ms.ToArray();
			}
			File.WriteAllBytes(filename, bytes);
			return true;
		}
	}
}

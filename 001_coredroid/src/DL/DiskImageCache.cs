/*
 * Caches image bytes as files in an ImageCache folder under the app's personal directory, one file
 * per URL. The static constructor fixes the folder and creates it if needed. GetImage, SaveImage
 * and DeleteImage map a URL to its file through GetCachePath, which hashes the URL. Saves run one
 * at a time under a lock, while reads, deletes and clearing are unlocked; failures in save, delete
 * and clear are logged and not thrown.
 */
using System;
using System.IO;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core.DL
{
    public static class DiskImageCache
    {
        readonly static object _writeLock;
        readonly static string _cachePath;
        readonly static string[] _removeFromQueryString;

        static DiskImageCache()
        {
            // Parameter names handed to Utilities.RemoveFromQueryString before a URL is hashed.
            _removeFromQueryString = new string[] { "width", "maxWidth", "height", "maxHeight" };
            _writeLock = new object();
            _cachePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "ImageCache");
			
            // Java.IO.File.Mkdirs creates the folder and any missing parent folders.
            var file = new Java.IO.File(_cachePath);
            if (!file.Exists())
                file.Mkdirs();
			
            Utilities.WriteLine("DiskImageCache cache path: {0}", _cachePath);
        }

	    /// <summary>
	    /// Retrieve a cached image
	    /// </summary>
	    /// <param name="url">Url for the image.</param>
	    /// <returns>Cached images, null if no image exists for the given url.</returns>
	    public static Image GetImage(string url)
	    {
		    if (string.IsNullOrEmpty(url))
			    return null;

		    var path = GetCachePath(url);
		    if (File.Exists(path))
		    {
			    Utilities.WriteLine("DiskImageCache: Got cached image from {0}", path);
			    // Returns only the file path and URL; the bytes are not loaded here.
			    return new Image { FileName = path, Url = url };
		    }

		    Utilities.WriteLine("DiskImageCache: No cached image for url {0}", path);
		    return null;
	    }

	    public static void SaveImage(Image image)
        {
            try
            {
                // The lock keeps two threads from writing files at the same moment; only writes
                // take it.
                lock (_writeLock)
                {
                    // a thread may have sent another save call so we need to make sure we should save this image
                    if (image.Data != null && image.Url != null)
                    {
                        var path = GetCachePath(image.Url);
                        File.WriteAllBytes(path, image.Data);
                        Utilities.WriteLine("DiskImageCache: Saved image to {0}", path);
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("DiskImageCache: Failed to save image {0}", ex.ToString());
            }
        }

        public static void DeleteImage(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;

            try
            {
                var path = GetCachePath(url);
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Utilities.WriteLine("DiskImageCache: Removed image from {0}", path);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("DiskImageCache: Failed to delete image {0}", ex.ToString());
            }
        }

        public static void ClearCache()
        {
            try
            {
                // Deletes only the files directly in the cache folder; an exception stops the loop
                // and leaves the remaining files.
                var di = new DirectoryInfo(_cachePath);
                var files = di.GetFiles();

                foreach (var file in files)
                    file.Delete();

                Utilities.WriteLine("DiskImageCache: Cache cleared");
            }
            catch (Exception ex)
            {
                Utilities.WriteLine("DiskImageCache: Failed to clear cache {0}", ex.ToString());
            }
        }

        private static string GetCachePath(string url)
        {
            url = Utilities.RemoveFromQueryString(url, _removeFromQueryString);
            var urlBytes = new System.Text.UTF8Encoding().GetBytes(url);
            // MD5 yields 16 bytes, which BitConverter prints as 16 dash-separated hex pairs;
            // dropping the dashes leaves a 32-character uppercase hex file name.
            var fileName = BitConverter.ToString(new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(urlBytes)).Replace("-", "");
            return Path.Combine(_cachePath, fileName);
        }
    }
}

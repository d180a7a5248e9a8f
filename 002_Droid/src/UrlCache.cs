/*
 * Serves WebView resource requests from files in a folder under the app's cache directory, each
 * one found by an MD5 hex key of its URL. Load looks the key up in entries held by the application
 * object: with no entry it downloads the resource, stores it and registers a new entry, and with
 * an entry it downloads again whenever the network is up. Without a network it serves the stored
 * file, or returns null if there is nothing stored. DownloadAndStore follows redirects itself,
 * writes the MIME type and encoding onto the entry, and writes the body to the file named by the
 * entry's fileName. ClearCache deletes the files but leaves the application's entries in place.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Android.Support.V7.App;
using Android.Webkit;
using Java.Lang;
using Java.Net;
using Java.IO;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public class UrlCache
    {
        /// <summary>
        /// Millisecond durations: ONE_HOUR is 3,600,000 and ONE_DAY is 86,400,000.
        /// </summary>
        public const long ONE_SECOND = 1000;
        public const long ONE_MINUTE = ONE_SECOND * 60;
        public const long ONE_HOUR = ONE_MINUTE * 60;
        public const long ONE_DAY = ONE_HOUR * 24;

        protected AppCompatActivity _activity;
        protected string _rootDir;

        public UrlCache(AppCompatActivity activity)
        {
            _activity = activity;
            // The folder is not created here.
            _rootDir = _activity.ApplicationContext.CacheDir.AbsolutePath + @"/SparaKvittotCache";
        }

        public void ClearCache()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(_rootDir);
                // Only files directly in the folder are deleted, not subfolders. A missing folder
                // throws, and the catch below logs it.
                foreach (FileInfo f in dir.GetFiles())
                    f.Delete();
            }
            catch (System.Exception ex)
            {
                Utilities.WriteLine("Failed to clear URLCache: {0}", ex.Message);
            }
        }

        public WebResourceResponse Load(string url)
        {
            bool needsRefresh = false;
            CacheEntry cacheEntry = null;

            bool isNetworkAvailable = Helpers.HasNetworkConnection(_activity);
            string cacheKey = GetCacheKey(url);

            // Entries live in the application object, so they outlast this instance and are shared
            // with anything else that uses the same key.
            cacheEntry = Application.TheApplication.TryGetURLCacheEntry(cacheKey);

            if (cacheEntry == null && !isNetworkAvailable)
            {
                return null;
            }

            if (cacheEntry == null)
            {
                // A new entry starts with an empty MIME type and encoding, which DownloadAndStore
                // fills in from the response. It is registered only after a successful download.
                cacheEntry = new CacheEntry(url, cacheKey, "", "", ONE_HOUR);

                if (!DownloadAndStore(url, cacheEntry))
                {
                    return null;
                }
                else
                {
                    Application.TheApplication.AddUrlCacheEntry(cacheKey, cacheEntry);
                }
            }
            else
            {
                if (cacheEntry != null)
                {
                    // Any existing entry is marked for refresh, so with a network a cache hit
                    // still downloads again before the file is served.
                    needsRefresh = true;
                }
            }

            // Files are named after the entry's fileName, the same path that DownloadAndStore
            // writes to.
            Java.IO.File file = new Java.IO.File(_rootDir + Java.IO.File.Separator + cacheEntry.fileName);
            if (file.Exists())
            {
                long now = JavaSystem.CurrentTimeMillis();
                long lastModified = file.LastModified();

                if (isNetworkAvailable && needsRefresh)
                {
                    // The old file is deleted first, so if the download fails nothing is served
                    // for this URL.
                    file.Delete();
                    if (!DownloadAndStore(url, cacheEntry))
                    {
                        return null;
                    }
                }

                try
                {
                    // The stream is handed open to the WebResourceResponse, so the WebView reads
                    // the file after this method returns.
                    FileStream fis = new FileStream(file.AbsolutePath, FileMode.Open);

                    // The MIME type and encoding come from the entry as DownloadAndStore recorded
                    // them.
                    WebResourceResponse webResponse = new WebResourceResponse(cacheEntry.mimeType, cacheEntry.encoding, fis);
                    return webResponse;
                }
                catch (Java.IO.FileNotFoundException e)
                {
                    Utilities.WriteLine("Exception: {0}", e.Message);
                    return null;
                }
                catch (System.Exception e)
                {
                    Utilities.WriteLine("Exception: {0}", e.Message);
                    return null;
                }
            }

            //
            // When the code reach this we wasn't able to get the cache content
            // then try the network instead
            //

            try
            {
                // Reached when an entry exists but its file is gone, or a new download left no
                // file. Without a network there is nothing to return.
                if (isNetworkAvailable)
                {
                    if (!DownloadAndStore(url, cacheEntry))
                        return null;

                    Application.TheApplication.AddUrlCacheEntry(cacheKey, cacheEntry);
                    // The recursive call finds the entry just added and goes through the
                    // file-exists branch above.
                    return Load(url); // Just load the new cached entry
                }
                else
                    return null;
            }
            catch (System.Exception)
            {
            }

            //
            // If something bad happens when getting the cached version the app should be able
            // to still continue and try loading the url anyway
            //
            return null;
        }

        private long CurrentTimeMillis()
        {
            return DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        }
        /// <summary>
        /// Returns true once the body has been written, even if the file is empty. Returns false on
        /// any exception, including a failure to read the content type or the input stream.
        /// </summary>
        private bool DownloadAndStore(string url, CacheEntry cacheEntry)
        {
            Utilities.WriteLine("Downloading to cache {0} - {1}", cacheEntry.fileName, url);

            bool result = false;
            try
            {
                HttpURLConnection connection;
                HttpStatus responseCode;

                // Handle redirects 
                while (true)
                {
                    connection = (HttpURLConnection)new URL(url).OpenConnection();
                    connection.ReadTimeout = 15000;
                    // Both timeouts are 15 seconds, in milliseconds.
                    connection.ConnectTimeout = 15000;

                    // Prevent implicit redirects so we have control over it
                    connection.InstanceFollowRedirects = false;

                    // Each request, redirects included, asks for content in the device language.
                    connection.SetRequestProperty("Accept-Language", Constants.DEVICE_LANG);

                    // Reading ResponseCode sends the request. On a 301 or 302 the loop opens a new
                    // connection to the Location target, and any other status ends the loop.
                    responseCode = connection.ResponseCode;

                    // Check for a redirect (one of the 2 http response codes that we want to handle)
                    if (responseCode == HttpStatus.MovedPerm || responseCode == HttpStatus.MovedTemp)
                    {

                        // Get the redirect url from the "location" header field
                        string newUrl = connection.GetHeaderField("Location");

                        // Open the new connnection again
                        url = new URL(new URL(url), newUrl).ToExternalForm();
                        connection.Disconnect();
                        continue;
                    }

                    break;
                }

                string mimeType = "text/html";
                try
                {
                    mimeType = connection.ContentType;
                }
                catch (System.Exception e)
                {
                    Utilities.WriteLine("Exception: {0}", e.Message);
                    return false;
                }

                string[] values = string.IsNullOrEmpty(mimeType) ? null : mimeType.Split(';');
                // Keeps only the part before the first ';'. For example, "text/html;
                // charset=utf-8" becomes "text/html". A null or empty header leaves the value
                // ContentType returned.
                cacheEntry.mimeType = (values != null && values.Length > 0) ? values[0] : mimeType;

                // Uses the connection's ContentEncoding, or "UTF-8" when that is null or empty.
                cacheEntry.encoding = string.IsNullOrEmpty(connection.ContentEncoding) ? "UTF-8" : connection.ContentEncoding;

                System.IO.Stream inputStream = null;
                try
                {
                    inputStream = connection.InputStream;
                }
                catch (System.Exception e)
                {
                    Utilities.WriteLine("Exception: {0}", e.Message);
                    return false;
                }

                Java.IO.File destination = new Java.IO.File(_rootDir + Java.IO.File.Separator + cacheEntry.fileName);

                if (destination.Exists())
                    destination.Delete();

                destination.CreateNewFile();
                FileOutputStream fileOutputStream = new FileOutputStream(destination);
                byte[] buffer;
                if (connection.ContentLength > 0)
                {
                    // With a known length the whole body can often be read in one buffer.
                    // Otherwise it is copied in 4 KB chunks.
                    buffer = new byte[connection.ContentLength];
                }
                else
                {
                    buffer = new byte[4096];
                }

                int bufferLength = 0;
                int fileSize = 0;

                do
                {
                    // Read returns 0 at the end of the stream, which ends the loop. fileSize only
                    // counts bytes and is not used afterwards.
                    bufferLength = inputStream.Read(buffer, 0, buffer.Length);
                    if (bufferLength > 0)
                    {
                        fileSize += bufferLength;
                        fileOutputStream.Write(buffer, 0, bufferLength);
                    }
                } while (bufferLength > 0);

                fileOutputStream.Flush();
                fileOutputStream.Close();

                fileOutputStream.Dispose();
                
                // An empty file is only logged, and the download still counts as a success.
                if (destination.Length() == 0)
                {
                    Utilities.WriteLine("Oops, file is empty and shouldn't be store in cache");
                }

                inputStream.Dispose();
                connection.Disconnect();
                
                result = true;
            }
            catch (System.Exception e)
            {
                Utilities.WriteLine("DownloadAndStore in urlcache exception: {0}", e.Message);
            }

            return result;
        }

        private string GetCacheKey(string url)
        {
            // The URL is encoded as UTF-8 without a byte-order mark before hashing.
            byte[] bytes = new UTF8Encoding(false).GetBytes(url);
            var hash = new MD5CryptoServiceProvider().ComputeHash(bytes);
            // BitConverter gives dash-separated uppercase pairs such as "0A-FF". Removing the
            // dashes turns the 16-byte MD5 into 32 hex characters, e.g. "0AFF…".
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }
}

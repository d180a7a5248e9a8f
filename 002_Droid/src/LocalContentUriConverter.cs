/*
 * Produces file URIs for image content. Byte data is written to a file named by the constructor's
 * content name inside a fixed folder under the public Downloads directory, replacing any earlier
 * file of that name. A file path is simply wrapped as a URI.
 */
using System;
using System.IO;
using com.torrolix.mobile.core;
using Android.OS;
using Java.IO;
using Android.Net;


namespace com.torrolix.mobile.droid
{
    public class LocalContentUriConverter : IImageConverter<Android.Net.Uri>
	{
		protected string _contentName = "Content";

        public LocalContentUriConverter(string contentName)
        {
			this._contentName = contentName;
        }

        /// <summary>
        /// Returns the same folder path that Convert(byte[]) writes into.
        /// </summary>
        public static string GetBaseDir()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath + "/SparaKvittotDownloads";
        }

        #region IImageConverter implementation


        public Android.Net.Uri Convert(byte[] data)
        {
            Java.IO.File baseDir = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads), "SparaKvittotDownloads");

            // Mkdirs also creates any missing parent folders.
            if(!baseDir.Exists())
            {
                baseDir.Mkdirs();
            }

            Java.IO.File file = new Java.IO.File(baseDir, _contentName);
            // An existing file is deleted first and the output stream then recreates it, so old
            // content never mixes with the new data.
            if (file.Exists())
            {
                file.Delete();

            }
            else
            {
                file.CreateNewFile();
            }
			FileOutputStream outStream = new FileOutputStream(file);
 			outStream.Write(data);

            baseDir.Dispose();
			outStream.Close();
			outStream.Dispose();

			var retVal = Android.Net.Uri.FromFile(file);

			return retVal;
		}

        /// <summary>
        /// Wraps the path as a file URI without checking that the file exists.
        /// </summary>
        public Android.Net.Uri Convert(string fileName)
        {
            return Android.Net.Uri.FromFile(new Java.IO.File(fileName));
        }

        #endregion
    }
}

/*
 * Persists a string under a name as a UTF-8 file in the app's private files directory and reads it
 * back once. GetContent deletes the file after reading, so each save is consumed by at most one
 * later read. Both methods swallow every exception, and a failed read or a missing file returns an
 * empty string.
 */
using System;
using System.Text;
using Android.Content;
using Java.IO;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public class SaveInstanceHelper
    {
        public static void SaveContent(Context context, string data, string name)
        {
            try
            {
                // Files are named name plus .savedinstance, so the same name in both methods
                // refers to the same file; e.g. name form gives FilesDir/form.savedinstance.
                string path = context.ApplicationContext.FilesDir + "/" + name + ".savedinstance";
                
                Utilities.WriteLine(string.Format("SaveInstanceHelper saving file: {0}", path));

                Java.IO.File file = new Java.IO.File(path);
                // Any earlier save under the same name is replaced.
                if (file.Exists()) { file.Delete(); }
                file.CreateNewFile();
                Java.IO.FileOutputStream fileStream = new Java.IO.FileOutputStream(file);
                // The count is taken in bytes rather than characters, so multi-byte text is
                // written in full.
                Int32 bytesInString = Encoding.UTF8.GetByteCount(data);
                fileStream.Write(Encoding.UTF8.GetBytes(data), 0, bytesInString);
                fileStream.Flush();
                fileStream.Close();
                fileStream.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public static string GetContent(Context context, string name)
        {
            try
            {
                string path = context.ApplicationContext.FilesDir + "/" + name + ".savedinstance";
                Java.IO.File file = new Java.IO.File(path);
                if (file.Exists())
                {
                    Utilities.WriteLine(string.Format("SaveInstanceHelper get file: {0}", path));
                    byte[] bytes = new byte[file.Length()];
                    Java.IO.FileInputStream fileStream = new Java.IO.FileInputStream(file);
                    fileStream.Read(bytes);
                    fileStream.Close();
                    fileStream.Dispose();
                    Java.IO.File f = new Java.IO.File(file.AbsolutePath);
                    // Deleting makes the content one-shot: a second call for the same name returns
                    // an empty string.
                    f.Delete();
                    return System.Text.Encoding.UTF8.GetString(bytes);
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}

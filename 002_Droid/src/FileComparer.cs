using System;
using System.Collections;
using Java.IO;

namespace com.torrolix.mobile.droid
{
    public class FileComparer : IComparer
    {
        /// <summary>
        /// Sorts oldest first; a non-File argument throws NullReferenceException.
        /// </summary>
        public int Compare (object f1, object f2)
        {
            //in order to sort by modification date and not by filename.
            return (f1 as File).LastModified().CompareTo((f2 as File).LastModified());
        }
    }
}

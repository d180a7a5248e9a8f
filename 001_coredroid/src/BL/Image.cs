/*
 * Locally stored image: raw bytes with their size, creation time and file name. The Unique
 * attribute allows at most one row per Url.
 */
using System;
using SQLite.Net.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class Image : BusinessEntityBase, IRemoteObject
    {
        [Indexed]
        public string Id { get; set; }

        [Unique]
        public string Url { get; set; }

        public byte[] Data { get; set; }
        
        public long DataSize { get; set; }

        public DateTime Created { get; set; }

        public string FileName { get; set; }
    }
}

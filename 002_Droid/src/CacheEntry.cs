/*
 * Holds one cached URL's record: its local file name, MIME type, encoding and maximum age in
 * milliseconds.
 */
namespace com.torrolix.mobile.droid
{
	public class CacheEntry
	{
		public string url;
		public string fileName;
		public string mimeType;
		public string encoding;
		public long maxAgeMillis;

		public CacheEntry(string url, string fileName, string mimeType, string encoding, long maxAgeMillis)
		{
			this.url = url;
			this.fileName = fileName;
			this.mimeType = mimeType;
			this.encoding = encoding;
			this.maxAgeMillis = maxAgeMillis;
		}
	}
}

// Stand-in for Android.Media (ExifInterface reading a JPEG's orientation tag and thumbnail flag).
using System;
using System.IO;

namespace Android.Media
{
	public class ExifInterface : Java.Lang.Object
	{
		public const string TagOrientation = "Orientation";
		readonly int orientation;
		public ExifInterface(string filename)
		{
			if (!File.Exists(filename)) throw new Java.IO.IOException(filename);
			orientation = ReadOrientation(File.ReadAllBytes(filename));
		}
		/// <summary>
		/// This stub never reports or returns a thumbnail, whatever the file holds, unlike Android,
		/// which reads the thumbnail stored in the Exif data.
		/// </summary>
		public bool HasThumbnail => false;
		public byte[] GetThumbnail() => null;
		public int GetAttributeInt(string tag, int defaultValue) => tag == TagOrientation && orientation > 0 ? orientation : defaultValue;

		// Finds tag 0x0112 in IFD0 of the JPEG's APP1 "Exif" segment; 0 when absent.
		static int ReadOrientation(byte[] b)
		{
			if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return 0;
			int p = 2;
			while (p + 4 <= b.Length && b[p] == 0xFF)
			{
				int marker = b[p + 1], len = (b[p + 2] << 8) | b[p + 3];
				if (marker == 0xE1 && p + 10 <= b.Length && b[p + 4] == 'E' && b[p + 5] == 'x' && b[p + 6] == 'i' && b[p + 7] == 'f')
				{
					int t = p + 10;
					bool le = b[t] == 'I';
					int U16(int o) => o + 2 > b.Length ? 0 : le ? b[o] | (b[o + 1] << 8) : (b[o] << 8) | b[o + 1];
					int U32(int o) => le ? U16(o) | (U16(o + 2) << 16) : (U16(o) << 16) | U16(o + 2);
					int ifd = t + U32(t + 4), n = U16(ifd);
					for (int i = 0; i < n; i++)
					{
						int e = ifd + 2 + i * 12;
						if (U16(e) == 0x0112) return U16(e + 8);
					}
					return 0;
				}
				if (marker == 0xDA) break;
				p += 2 + len;
			}
			return 0;
		}
	}

	public enum Orientation { Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }
}

// Stand-in for Android.Graphics (Color, bitmaps that know their size and encoded bytes, and drawing objects that draw nothing).
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Android.Graphics
{
	public struct AndroidBitmapInfo
	{
		public uint Width;
		public uint Height;
	}
	public static class AndroidBitmap
	{
		public static AndroidBitmapInfo GetBitmapInfo(this Bitmap bitmap) => new AndroidBitmapInfo { Width = (uint)bitmap.Width, Height = (uint)bitmap.Height };
	}

	public struct Color
	{
		readonly uint argb;
		public Color(int argb) { this.argb = (uint)argb; }
		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		internal Color(int r, int g, int b, int a) { argb = (uint)(((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF)); }
		internal byte A => (byte)(argb >> 24);
		internal byte R => (byte)(argb >> 16);
		internal byte G => (byte)(argb >> 8);
		internal byte B => (byte)argb;
		public static implicit operator int(Color c) => (int)c.argb;
		public override bool Equals(object o) => o is Color c && c.argb == argb;
		public override int GetHashCode() => (int)argb;
		public override string ToString() => "#" + argb.ToString("X8");
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Blue => new Color(unchecked((int)0xFF0000FF));
		public static Color Gray => new Color(unchecked((int)0xFF808080));
		public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
		public static Color DarkGray => new Color(unchecked((int)0xFFA9A9A9));
		public static Color DarkRed => new Color(unchecked((int)0xFF8B0000));
		public static Color Transparent => new Color(0);
		// "#RRGGBB", "#AARRGGBB" or a colour name, as android.graphics.Color.parseColor takes.
		public static Color ParseColor(string colorString)
		{
			var s = colorString?.Trim() ?? "";
			if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9) && uint.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
				return new Color((int)(s.Length == 7 ? v | 0xFF000000 : v));
			// Names that Android accepts, such as aqua, lime, navy, silver or teal, throw here.
			switch (s.ToLowerInvariant())
			{
				case "black": return Black;
				case "white": return White;
				case "red": return Red;
				case "blue": return Blue;
				case "green": return new Color(0, 255, 0);
				case "gray": case "grey": return new Color(0x88, 0x88, 0x88);
				case "lightgray": case "lightgrey": return new Color(0xCC, 0xCC, 0xCC);
				case "darkgray": case "darkgrey": return new Color(0x44, 0x44, 0x44);
				case "yellow": return new Color(255, 255, 0);
				case "cyan": return new Color(0, 255, 255);
				case "magenta": return new Color(255, 0, 255);
				case "transparent": return Transparent;
			}
			throw new Java.Lang.IllegalArgumentException("Unknown color");
		}
	}

	// A bitmap knows its size; its picture is the encoded image it was decoded from (blank when made in code).
	public sealed class Bitmap : Java.Lang.Object
	{
		readonly byte[] encoded;
		Bitmap(int width, int height, byte[] encoded) { Width = width; Height = height; this.encoded = encoded; }
		public int Width { get; }
		public int Height { get; }
		internal bool IsRecycled { get; private set; }
		// Made from a picture's data (a file, a download), not a blank one.
		internal bool IsPicture => encoded != null;
		public void Recycle() { IsRecycled = true; }
		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height, null);
		/// <summary>
		/// The new bitmap has the asked size but keeps the whole source picture's bytes, where
		/// Android copies only the chosen region.
		/// </summary>
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height) => new Bitmap(width, height, source.encoded);
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			bool turned = m != null && Math.Abs(m.Degrees % 180) == 90;
			return new Bitmap(turned ? height : width, turned ? width : height, source.encoded);
		}
		/// <summary>
		/// Only the size changes, and Compress still writes the source's original bytes.
		/// </summary>
		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight, src.encoded);
		/// <summary>
		/// Format and quality are ignored: a decoded bitmap writes back the bytes it came from,
		/// whatever their format, and a blank one writes a white PNG, where Android encodes the
		/// pixels in the asked format.
		/// </summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			var bytes = encoded ?? BlankPng(Width, Height);
			stream.Write(bytes, 0, bytes.Length);
			return true;
		}

		internal static Bitmap Blank(int width, int height, BitmapFactory.Options opts)
		{
			if (opts != null) { opts.OutWidth = width; opts.OutHeight = height; if (opts.InJustDecodeBounds) return null; }
			return new Bitmap(width, height, null);
		}
		internal static Bitmap Decode(byte[] data, BitmapFactory.Options opts)
		{
			if (!ImageSize(data, out var w, out var h)) return null;
			int s = Math.Max(1, opts?.InSampleSize ?? 1);
			if (opts != null) { opts.OutWidth = w / s; opts.OutHeight = h / s; if (opts.InJustDecodeBounds) return null; }
			return new Bitmap(w / s, h / s, data);
		}

		// Width and height from a PNG's IHDR or a JPEG's SOF segment.
		static bool ImageSize(byte[] b, out int w, out int h)
		{
			w = h = 0;
			if (b == null || b.Length < 24) return false;
			if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
			{
				w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
				h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
				return true;
			}
			if (b[0] != 0xFF || b[1] != 0xD8) return false;
			int p = 2;
			while (p + 9 < b.Length)
			{
				if (b[p] != 0xFF) { p++; continue; }
				int m = b[p + 1];
				if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF) { p += m == 0xFF ? 1 : 2; continue; }
				if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
				{
					h = (b[p + 5] << 8) | b[p + 6];
					w = (b[p + 7] << 8) | b[p + 8];
					return true;
				}
				p += 2 + ((b[p + 2] << 8) | b[p + 3]);
			}
			return false;
		}

		static byte[] BlankPng(int width, int height)
		{
			width = Math.Max(1, width); height = Math.Max(1, height);
			var raw = new MemoryStream();
			using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
			{
				var row = new byte[1 + width * 3];
				Array.Fill(row, (byte)0xFF); row[0] = 0;
				for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
			}
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
			var ihdr = new byte[13];
			Be(ihdr, 0, width); Be(ihdr, 4, height); ihdr[8] = 8; ihdr[9] = 2;
			Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}
		static void Be(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
		static void Chunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			Be(head, 0, data.Length);
			for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
			s.Write(head, 0, 8); s.Write(data, 0, data.Length);
			uint c = 0xFFFFFFFF;
			foreach (var x in new ArraySegment<byte>(head, 4, 4)) c = Crc(c, x);
			foreach (var x in data) c = Crc(c, x);
			var crc = new byte[4]; Be(crc, 0, (int)~c); s.Write(crc, 0, 4);
		}
		static uint Crc(uint c, byte x) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }

		public sealed class Config : Java.Lang.Object
		{
			public static Config Argb8888 { get; } = new Config();
		}
		public sealed class CompressFormat : Java.Lang.Object
		{
			public static CompressFormat Jpeg { get; } = new CompressFormat();
			internal static CompressFormat Png { get; } = new CompressFormat();
		}
	}

	public class BitmapFactory : Java.Lang.Object
	{
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts) => Bitmap.Decode(new ArraySegment<byte>(data, offset, length).ToArray(), opts);
		public static Bitmap DecodeFile(string pathName) => DecodeFile(pathName, null);
		public static Bitmap DecodeFile(string pathName, Options opts) => File.Exists(pathName) ? Bitmap.Decode(File.ReadAllBytes(pathName), opts) : null;
		// The app's drawables and mipmaps are blank placeholders of its images: they decode to a blank 96x96 picture; other ids to none.
		public static Bitmap DecodeResource(Content.Res.Resources res, int id) => DecodeResource(res, id, null);
		public static Bitmap DecodeResource(Content.Res.Resources res, int id, Options opts) =>
			Host.AppResources.Name("Drawable", id) != null || Host.AppResources.Name("Mipmap", id) != null ? Bitmap.Blank(96, 96, opts) : null;
		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public bool InPurgeable { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}
	}

	public class Canvas : Java.Lang.Object
	{
		public Canvas(Bitmap bitmap) { }
		public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { }
		public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
		public void DrawBitmap(Bitmap bitmap, Matrix matrix, Paint paint) { }
		public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
		public void DrawARGB(int a, int r, int g, int b) { }
		public bool ClipPath(Path path) => true;
	}

	public class Matrix : Java.Lang.Object
	{
		internal float Degrees;
		/// <summary>
		/// Only the summed angle is kept, and CreateBitmap uses it only to swap width and height at
		/// an odd multiple of 90 degrees; a 45 degree turn leaves the size unchanged, unlike
		/// Android.
		/// </summary>
		public bool PreRotate(float degrees) { Degrees += degrees; return true; }
	}

	public class PathEffect : Java.Lang.Object { }
	public class DashPathEffect : PathEffect { public DashPathEffect(float[] intervals, float phase) { } }
	public class Xfermode : Java.Lang.Object { }
	public class PorterDuffXfermode : Xfermode { public PorterDuffXfermode(PorterDuff.Mode mode) { } }
	public class PorterDuff : Java.Lang.Object
	{
		public sealed class Mode : Java.Lang.Object
		{
			public static Mode SrcIn { get; } = new Mode();
			public static Mode SrcAtop { get; } = new Mode();
		}
	}

	public class Paint : Java.Lang.Object
	{
		public Paint() { }
		public Color Color { get; set; }
		public bool UnderlineText { get; set; }
		public float StrokeWidth { get; set; }
		public bool AntiAlias { get; set; }
		public bool FilterBitmap { get; set; }
		public bool Dither { get; set; }
		internal Style CurrentStyle { get; private set; }
		internal Typeface Typeface { get; private set; }
		public void SetStyle(Style style) { CurrentStyle = style; }
		/// <summary>
		/// The effect is returned but not kept on the paint, unlike Android; SetXfermode below
		/// behaves the same way.
		/// </summary>
		public PathEffect SetPathEffect(PathEffect effect) => effect;
		public Xfermode SetXfermode(Xfermode xfermode) => xfermode;
		public Typeface SetTypeface(Typeface typeface) { Typeface = typeface; return typeface; }
		public sealed class Style : Java.Lang.Object { public static Style Stroke { get; } = new Style(); }
	}

	public class Path : Java.Lang.Object
	{
		public void AddCircle(float x, float y, float radius, Direction dir) { }
		public sealed class Direction : Java.Lang.Object { public static Direction Ccw { get; } = new Direction(); }
	}

	public class Point : Java.Lang.Object
	{
		public Point() { }
		public int X { get; set; }
		public int Y { get; set; }
	}

	public class Rect : Java.Lang.Object
	{
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Set(left, top, right, bottom); }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		internal void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public int Width() => Right - Left;
		public bool Contains(int x, int y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;
	}

	public class Typeface : Java.Lang.Object
	{
		Typeface(TypefaceStyle style) { Style = style; }
		internal TypefaceStyle Style { get; }
		internal static Typeface Default { get; } = new Typeface(TypefaceStyle.Normal);
		public static Typeface DefaultBold { get; } = new Typeface(TypefaceStyle.Bold);
	}
	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }
	public enum Format { Unknown = 0 }
}

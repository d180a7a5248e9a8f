// Stand-in for Org.Opencv.Core (OpenCV matrices that know their size and type and carry the picture they came from; point sets).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Org.Opencv.Core
{
	public class CvType : Java.Lang.Object
	{
		internal static int Cv8uc1 => 0;
		public static int Cv32s => 4;
		public static int Cv8uc4 => 24;
		public static int Cv32fc2 => 13;
	}

	public class Size : Java.Lang.Object
	{
		public Size() { }
		public Size(double width, double height) { Width = width; Height = height; }
		internal double Width { get; set; }
		internal double Height { get; set; }
		public double Area() => Width * Height;
	}

	public class Point : Java.Lang.Object
	{
		public Point() { }
		public Point(double x, double y) { X = x; Y = y; }
		public double X { get; set; }
		public double Y { get; set; }
	}

	public class Rect : Java.Lang.Object
	{
		internal Rect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
		internal int X { get; set; }
		internal int Y { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public class Scalar : Java.Lang.Object
	{
		public Scalar(double v0, double v1, double v2) { Val = new[] { v0, v1, v2, 0 }; }
		internal double[] Val { get; }
	}

	// Rows × cols of a type; the pixels are not kept, only the encoded picture the matrix was made from (if any).
	public class Mat : Java.Lang.Object
	{
		int rows, cols, type;
		internal byte[] Picture;
		public Mat() { }
		public Mat(int rows, int cols, int type) { this.rows = rows; this.cols = cols; this.type = type; }
		public Mat(Size size, int type) : this((int)size.Height, (int)size.Width, type) { }
		internal void Become(Mat src, int rows, int cols, int type) { this.rows = rows; this.cols = cols; this.type = type; Picture = src?.Picture; }
		internal void Become(Mat src) => Become(src, src.rows, src.cols, src.type);
		internal int Rows() => rows;
		internal int Cols() => cols;
		public int Width() => cols;
		public int Height() => rows;
		public int Type() => type;
		public Size Size() => new Size(cols, rows);
		internal bool Empty() => rows == 0 || cols == 0;
		public Mat Clone() { var m = new Mat(); m.Become(this); return m; }
		/// <summary>
		/// Here rtype becomes the whole type, while OpenCV takes only its depth and keeps the
		/// source's channel count.
		/// </summary>
		public void ConvertTo(Mat m, int rtype) => m.Become(this, rows, cols, rtype);
		public void Release() { rows = cols = 0; Picture = null; }
	}

	public class MatOfInt : Mat
	{
		internal readonly int[] Values;
		public MatOfInt(params int[] a) : base(a.Length, 1, CvType.Cv32s) { Values = a; }
	}

	public class MatOfPoint : Mat
	{
		internal Point[] Points;
		public MatOfPoint() : this(new Point[0]) { }
		/// <summary>
		/// A point set is typed single-channel Cv32s here, while OpenCV's MatOfPoint is two-channel
		/// 32-bit integers (CV_32SC2).
		/// </summary>
		public MatOfPoint(params Point[] a) : base(a.Length, 1, CvType.Cv32s) { Points = a; }
		public Point[] ToArray() => Points.ToArray();
	}

	public class MatOfPoint2f : Mat
	{
		internal Point[] Points;
		public MatOfPoint2f() : this(new Point[0]) { }
		public MatOfPoint2f(params Point[] a) : base(a.Length, 1, CvType.Cv32fc2) { Points = a; }
		public Point[] ToArray() => Points.ToArray();
	}

	public class Core : Java.Lang.Object
	{
		// Channels are not kept: splitting gives copies of the matrix, merging and mixing copy the first.
		public static void Split(Mat m, IList<Mat> mv) { mv.Clear(); for (int i = 0; i < 4; i++) mv.Add(m.Clone()); }
		public static void Merge(IList<Mat> mv, Mat dst) { if (mv.Count > 0) dst.Become(mv[0]); }
		public static void MixChannels(IList<Mat> src, IList<Mat> dst, MatOfInt fromTo) { for (int i = 0; i < dst.Count && src.Count > 0; i++) dst[i].Become(src[0]); }
	}
}

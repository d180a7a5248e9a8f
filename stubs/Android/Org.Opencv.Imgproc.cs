// Stand-in for Org.Opencv.Imgproc (geometry on point sets done for real; filters keep size and picture; no pixels, so no contours are found).
using System;
using System.Collections.Generic;
using System.Linq;
using Org.Opencv.Core;

namespace Org.Opencv.Imgproc
{
	public class Imgproc : Java.Lang.Object
	{
		public const int ColorBgr2gray = 6, ColorRgba2bgr = 3, RetrList = 1, ChainApproxSimple = 2;
		/// <summary>
		/// For codes other than ColorBgr2gray the source type is kept, while OpenCV's ColorRgba2bgr
		/// gives a three-channel result.
		/// </summary>
		public static void CvtColor(Mat src, Mat dst, int code) => dst.Become(src, src.Rows(), src.Cols(), code == ColorBgr2gray ? CvType.Cv8uc1 : src.Type());
		/// <summary>
		/// Any dstsize is taken here, while OpenCV requires about half the source size for PyrDown
		/// and about double for PyrUp.
		/// </summary>
		public static void PyrDown(Mat src, Mat dst, Size dstsize) => dst.Become(src, (int)dstsize.Height, (int)dstsize.Width, src.Type());
		public static void PyrUp(Mat src, Mat dst, Size dstsize) => dst.Become(src, (int)dstsize.Height, (int)dstsize.Width, src.Type());
		public static void Blur(Mat src, Mat dst, Size ksize) => dst.Become(src);
		public static void Canny(Mat image, Mat edges, double threshold1, double threshold2) => edges.Become(image, image.Rows(), image.Cols(), CvType.Cv8uc1);
		public static void FindContours(Mat image, IList<MatOfPoint> contours, Mat hierarchy, int mode, int method) => contours.Clear();
		public static void DrawContours(Mat image, IList<MatOfPoint> contours, int contourIdx, Scalar color, int thickness) { }
		public static void WarpPerspective(Mat src, Mat dst, Mat m, Size dsize) => dst.Become(src, (int)dsize.Height, (int)dsize.Width, src.Type());
		/// <summary>
		/// No transform is computed here: a fresh 3×3 matrix comes back, while OpenCV solves the
		/// transform from the four point pairs.
		/// </summary>
		public static Mat GetPerspectiveTransform(Mat src, Mat dst) => new Mat(3, 3, 6);

		public static Rect BoundingRect(MatOfPoint points)
		{
			var p = points.Points;
			if (p.Length == 0) return new Rect(0, 0, 0, 0);
			int x0 = (int)Math.Floor(p.Min(q => q.X)), y0 = (int)Math.Floor(p.Min(q => q.Y));
			return new Rect(x0, y0, (int)Math.Floor(p.Max(q => q.X)) - x0 + 1, (int)Math.Floor(p.Max(q => q.Y)) - y0 + 1);
		}
		public static double ArcLength(MatOfPoint2f curve, bool closed)
		{
			var p = curve.Points;
			double len = 0;
			for (int i = 1; i < p.Length; i++) len += Dist(p[i - 1], p[i]);
			if (closed && p.Length > 1) len += Dist(p[p.Length - 1], p[0]);
			return len;
		}
		public static double ContourArea(Mat contour)
		{
			var p = (contour as MatOfPoint)?.Points ?? (contour as MatOfPoint2f)?.Points ?? new Point[0];
			double a = 0;
			for (int i = 0; i < p.Length; i++) { var j = (i + 1) % p.Length; a += p[i].X * p[j].Y - p[j].X * p[i].Y; }
			return Math.Abs(a) / 2;
		}
		public static bool IsContourConvex(MatOfPoint contour)
		{
			var p = contour.Points;
			if (p.Length < 3) return false;
			int sign = 0;
			for (int i = 0; i < p.Length; i++)
			{
				Point a = p[i], b = p[(i + 1) % p.Length], c = p[(i + 2) % p.Length];
				var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
				if (cross == 0) continue;
				var s = Math.Sign(cross);
				if (sign != 0 && s != sign) return false;
				sign = s;
			}
			return true;
		}
		// Douglas-Peucker simplification.
		public static void ApproxPolyDP(MatOfPoint2f curve, MatOfPoint2f approxCurve, double epsilon, bool closed)
		{
			var p = curve.Points.ToList();
			if (closed && p.Count > 2)
			{
				int far = Enumerable.Range(1, p.Count - 1).OrderByDescending(i => Dist(p[0], p[i])).First();
				var a = Simplify(p.GetRange(0, far + 1), epsilon);
				var b = Simplify(p.GetRange(far, p.Count - far).Append(p[0]).ToList(), epsilon);
				approxCurve.Points = a.Concat(b.Skip(1).Take(b.Count - 2)).ToArray();
			}
			else approxCurve.Points = Simplify(p, epsilon).ToArray();
			approxCurve.Become(approxCurve, approxCurve.Points.Length, 1, CvType.Cv32fc2);
		}
		static List<Point> Simplify(List<Point> p, double eps)
		{
			if (p.Count < 3) return p;
			int idx = 0; double max = 0;
			for (int i = 1; i < p.Count - 1; i++) { var d = LineDist(p[i], p[0], p[p.Count - 1]); if (d > max) { max = d; idx = i; } }
			if (max <= eps) return new List<Point> { p[0], p[p.Count - 1] };
			var left = Simplify(p.GetRange(0, idx + 1), eps);
			return left.Take(left.Count - 1).Concat(Simplify(p.GetRange(idx, p.Count - idx), eps)).ToList();
		}
		static double Dist(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
		static double LineDist(Point p, Point a, Point b)
		{
			var l = Dist(a, b);
			return l == 0 ? Dist(p, a) : Math.Abs((b.X - a.X) * (a.Y - p.Y) - (a.X - p.X) * (b.Y - a.Y)) / l;
		}
	}
}

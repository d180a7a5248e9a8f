// Stand-in for Org.Opencv.Utils (conversions between point lists and matrices).
using System.Collections.Generic;
using System.Linq;
using Org.Opencv.Core;

namespace Org.Opencv.Utils
{
	public class Converters : Java.Lang.Object
	{
		public static Mat Vector_Point2f_to_Mat(IList<Point> pts) => new MatOfPoint2f(pts.ToArray());
	}
}

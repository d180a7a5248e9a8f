/*
 * Converts between physical pixels and density-independent pixels using the display density
 * factor; e.g. at density 2.0, 48 dp is 96 px and 96 px is 48 dp.
 */
using Android.Content;
using Android.Util;
using Android.Runtime;


namespace com.torrolix.mobile.droid
{
    public static class ScreenMetrics   
    {
        public static float PixelsToDp(float px, Context context)
        {
            var dp = px / context.Resources.DisplayMetrics.Density;
            return dp;
        }

        public static float DpToPixels(float dp, Context context)
        {
            float px = dp * context.Resources.DisplayMetrics.Density;
            return px;
        }
    }
}

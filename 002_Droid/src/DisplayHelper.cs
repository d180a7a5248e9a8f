/*
 * Determines a device's natural orientation by comparing the current display rotation with the
 * current configuration orientation. If the screen is unrotated (0 or 180) yet landscape, or
 * turned a quarter (90 or 270) yet portrait, the natural orientation is landscape; every other
 * combination yields portrait.
 */
using Android.Content.Res;
using Android.Views;
using Android.App;

namespace com.torrolix.mobile.droid
{
	public static class DisplayHelper
	{
		public static Orientation GetDeviceDefaultOrientation(Activity activity)
		{
			IWindowManager windowManager = activity.WindowManager;
			Configuration config = activity.Resources.Configuration;
			SurfaceOrientation rotation = windowManager.DefaultDisplay.Rotation;
			if (((rotation == SurfaceOrientation.Rotation0
				    || rotation == SurfaceOrientation.Rotation180) && config.Orientation == Orientation.Landscape)
			    || ((rotation == SurfaceOrientation.Rotation90
				    || rotation == SurfaceOrientation.Rotation270) && config.Orientation == Orientation.Portrait))
			{
				return Orientation.Landscape;
			}
			else
			{
				return Orientation.Portrait;
			}
		}
	}
}

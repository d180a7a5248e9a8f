/*
 * Receives device orientation updates at the sensor delay its creator chooses and logs each
 * reported angle through the shared utility writer.
 */
using Android.Content;
using Android.Hardware;
using Android.Views;
using com.torrolix.mobile.core;

namespace com.torrolix.mobile.droid
{
    public class OrientationListener : OrientationEventListener
    {
        public OrientationListener(Context context, SensorDelay delay) : base(context, delay)
        {
            
        }

        public override void OnOrientationChanged(int orientation)
        {
            Utilities.WriteLine("Orientation: {0}", orientation);
        }
    }
}

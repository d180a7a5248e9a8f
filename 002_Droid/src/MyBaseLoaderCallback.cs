/*
 * Connects the OpenCV manager's connection callback to a camera view. The constructor ties the
 * view to the activity, and a successful connection enables the view. Any other status is left to
 * the base callback.
 */
using Android.OS;
using Java.IO;
using Java.Lang;
using Org.Opencv.Android;

namespace com.torrolix.mobile.droid
{
    class MyBaseLoaderCallback : BaseLoaderCallback
    {
        private OpenCVJavaCameraView _cameraView;

        public MyBaseLoaderCallback(Android.App.Activity activity, OpenCVJavaCameraView cameraView) : base(activity)
        {
            _cameraView = cameraView;
            _cameraView.OwnerActivity = activity;
        }

        public override void OnManagerConnected(int status)
        {
            switch (status)
            {
                case LoaderCallbackInterface.Success:
                    {
                        _cameraView.EnableView();
                    }
                    break;
                default:
                    {
                        base.OnManagerConnected(status);
                    }
                    break;
            }
        }
    }
}

/*
 * Wraps the OpenCV Java camera view with recovery from out-of-memory errors while connecting,
 * torch flash control through the camera parameters, and a display-orientation calculation. On a
 * connect failure caused by running out of memory, it ends the owner activity if one is set. The
 * torch methods swallow camera errors and report false or do nothing instead.
 */
using System;

using Android.App;
using Android.Content;
using Android.Hardware;
using Android.Util;
using Android.Views;
using com.torrolix.mobile.core;
using Org.Opencv.Android;

namespace com.torrolix.mobile.droid
{
	public class OpenCVJavaCameraView : JavaCameraView
	{
		/// <summary>
		/// Activity that is given a result and finished when connecting the camera runs out of
		/// memory; while null, that error only makes ConnectCamera return false.
		/// </summary>
		private Activity _activity;

		public Activity OwnerActivity
		{
			get { return _activity; }
			set { _activity = value; }
		}

		public OpenCVJavaCameraView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		protected override bool ConnectCamera(int width, int height)
		{
			try
			{
				return base.ConnectCamera(width, height);
			}
			catch (Java.Lang.OutOfMemoryError)
			{
				// Forces a full blocking collection of every generation before ending the
				// activity.
				System.GC.Collect(System.GC.MaxGeneration, GCCollectionMode.Forced, false);
				if (_activity != null) {
					// The caller receives this result code instead of Ok or Canceled.
					_activity.SetResult((Android.App.Result)100);
					_activity.Finish();
				}
				return false;
			}
		}

		public void SetCameraDisplayOrientation(Activity activity)
		{
		}

		public bool HasFlashTorch()
		{
			Camera nonValidatedMCamera = MCamera;
			// This call sits outside the try, so a failure to read the parameters reaches the
			// caller.
			Camera.Parameters parameters = nonValidatedMCamera.GetParameters();
			try
			{
				var flashMode = parameters.SupportedFlashModes;
				// True only when the supported modes include torch; a null list or any error gives
				// false.
				if (flashMode != null && flashMode.Contains(Camera.Parameters.FlashModeTorch))
				{
					return true;
				}
			}
			catch
			{
			}
			return false;
		}

		public void SetFlashTorch(bool on)
		{
			try
			{
				Camera nonValidatedMCamera = MCamera;
				Camera.Parameters parameters = nonValidatedMCamera.GetParameters();
				// False switches the flash off rather than back to its earlier mode.
				parameters.FlashMode = on ? Camera.Parameters.FlashModeTorch : Camera.Parameters.FlashModeOff;
				MCamera.SetParameters(parameters);
			}
			catch
			{
			}
		}

		private void SetCameraDisplayOrientation(int cameraId, Camera camera, Activity activity)
		{
			try
			{
				int width = Width;
				int height = Height;
				Camera.CameraInfo info = new Camera.CameraInfo();
				Android.Hardware.Camera.GetCameraInfo(cameraId, info);
				SurfaceOrientation rotation = activity.WindowManager.DefaultDisplay.Rotation;
				int degrees = 0;

				switch (rotation)
				{
					case SurfaceOrientation.Rotation0: degrees = 0; break;
					case SurfaceOrientation.Rotation90: degrees = 90; break;
					case SurfaceOrientation.Rotation180: degrees = 180; break;
					case SurfaceOrientation.Rotation270: degrees = 270; break;
				}

				int result;
				if (info.Facing == CameraFacing.Front)
				{
					// Front camera example: sensor 270 and display 90 give (270+90)%360=0, then
					// (360-0)%360=0.
					result = (info.Orientation + degrees) % 360;
					result = (360 - result) % 360;  // compensate the mirror
				}
				else {
					// back-facing
					result = (info.Orientation - degrees + 360) % 360;
				}
				// Back camera example: sensor 90 and display 90 give (90-90+360)%360=0.
				camera.SetDisplayOrientation(result);
			}
			catch
			{
			}
		}
	}
}

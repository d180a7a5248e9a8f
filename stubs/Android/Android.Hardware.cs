// Stand-in for Android.Hardware (the old Camera API: one back camera whose pictures are the files the host gives).
using System;
using System.Collections.Generic;
using Android.Host;
using Android.Runtime;
using Android.Views;

namespace Android.Hardware
{
	public enum CameraFacing { Back = 0, Front = 1 }
	public enum SensorDelay { Normal = 3 }

	public class Camera : Java.Lang.Object
	{
		Parameters parameters = new Parameters();
		Camera() { }
		/// <summary>
		/// The count is fixed at 1 in this stub, while Android reports the number of cameras the
		/// device actually has.
		/// </summary>
		public static int NumberOfCameras => 1;
		/// <summary>
		/// Open ignores cameraId and always succeeds in this stub; Android throws a
		/// RuntimeException when the camera cannot be opened, for example when it is already in
		/// use.
		/// </summary>
		public static Camera Open(int cameraId) => new Camera();
		/// <summary>
		/// Every id is described as a back camera with orientation 90, unlike Android, which
		/// reports the real sensor of that camera.
		/// </summary>
		public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo) { cameraInfo.Facing = CameraFacing.Back; cameraInfo.Orientation = 90; }
		internal bool Previewing { get; private set; }
		internal int DisplayOrientation { get; private set; }
		public Parameters GetParameters() => parameters;
		public void SetParameters(Parameters @params) { parameters = @params; }
		public void SetPreviewDisplay(ISurfaceHolder holder) { }
		public void SetDisplayOrientation(int degrees) { DisplayOrientation = degrees; }
		public void StartPreview() { Previewing = true; }
		public void StopPreview() { Previewing = false; }
		/// <summary>
		/// Focus always succeeds here, and the result arrives later through the device queue.
		/// </summary>
		public void AutoFocus(IAutoFocusCallback cb) => Device.Post(() => cb.OnAutoFocus(true, this));
		public void CancelAutoFocus() { }
		// The picture is taken when the host hands over a photo (Device.TakePhoto).
		public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
		{
			// Android stops the preview once the picture is taken, but this stub leaves Previewing
			// set.
			Device.PendingPhoto = bytes => { shutter?.OnShutter(); raw?.OnPictureTaken(null, this); jpeg?.OnPictureTaken(bytes, this); };
		}
		public void Release() { Previewing = false; }

		public class CameraInfo : Java.Lang.Object
		{
			public CameraFacing Facing { get; set; }
			public int Orientation { get; set; }
		}
		public interface IAutoFocusCallback : IJavaObject { void OnAutoFocus(bool success, Camera camera); }
		public interface IPictureCallback : IJavaObject { void OnPictureTaken(byte[] data, Camera camera); }
		public interface IShutterCallback : IJavaObject { void OnShutter(); }
		public class Size : Java.Lang.Object
		{
			internal Size(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}
		public class Parameters : Java.Lang.Object
		{
			public const string FocusModeAuto = "auto", FocusModeContinuousPicture = "continuous-picture", FlashModeOff = "off", FlashModeTorch = "torch";
			static readonly IList<Size> sizes = new List<Size> { new Size(1920, 1080), new Size(1280, 720), new Size(640, 480) };
			public IList<string> SupportedFlashModes { get; } = new List<string> { FlashModeOff, FlashModeTorch };
			public IList<string> SupportedFocusModes { get; } = new List<string> { FocusModeAuto, FocusModeContinuousPicture };
			public IList<Size> SupportedPreviewSizes => sizes;
			public IList<Size> SupportedPictureSizes => sizes;
			public string FlashMode { get; set; } = FlashModeOff;
			public string FocusMode { get; set; } = FocusModeAuto;
			internal Size PreviewSize { get; private set; } = sizes[0];
			internal Size PictureSize { get; private set; } = sizes[0];
			public void SetPreviewSize(int width, int height) { PreviewSize = new Size(width, height); }
			public void SetPictureSize(int width, int height) { PictureSize = new Size(width, height); }
		}
	}
}

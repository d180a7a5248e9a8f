// Stand-in for Org.Opencv.Android (OpenCV loader, always present; the camera view whose frame is the photo the host gives).
using System;
using Android.Content;
using Android.Hardware;
using Android.Host;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Org.Opencv.Core;

namespace Org.Opencv.Android
{
	public interface ILoaderCallbackInterface : IJavaObject { void OnManagerConnected(int status); }

	public class LoaderCallbackInterface : Java.Lang.Object { public const int Success = 0; }

	public abstract class BaseLoaderCallback : Java.Lang.Object, ILoaderCallbackInterface
	{
		protected BaseLoaderCallback(Context appContext) { }
		public virtual void OnManagerConnected(int status) { }
	}

	public class OpenCVLoader : Java.Lang.Object
	{
		public static bool InitDebug() => true;
		public static bool InitAsync(string version, Context appContext, ILoaderCallbackInterface callback)
		{
			Device.Post(() => callback.OnManagerConnected(LoaderCallbackInterface.Success));
			return true;
		}
	}

	public abstract class CameraBridgeViewBase : SurfaceView
	{
		private protected ICvCameraViewListener2 Listener;
		protected CameraBridgeViewBase(Context context, IAttributeSet attrs) : base(context, attrs) { }
		internal int CameraIndex { get; private set; }
		internal bool IsEnabled { get; private set; }
		public void SetCameraIndex(int cameraIndex) => CameraIndex = cameraIndex;
		public void SetCvCameraViewListener(ICvCameraViewListener2 listener) => Listener = listener;
		public void EnableView()
		{
			if (IsEnabled) return;
			IsEnabled = true;
			var size = Camera.Open(CameraIndex).GetParameters().PreviewSize;
			if (ConnectCamera(size.Width, size.Height)) Listener?.OnCameraViewStarted(size.Width, size.Height);
		}
		public void DisableView()
		{
			if (!IsEnabled) return;
			IsEnabled = false;
			DisconnectCamera();
			Listener?.OnCameraViewStopped();
		}
		protected abstract bool ConnectCamera(int width, int height);
		private protected abstract void DisconnectCamera();

		public interface ICvCameraViewFrame : IJavaObject { Mat Rgba(); }
		public interface ICvCameraViewListener2 : IJavaObject
		{
			void OnCameraViewStarted(int width, int height);
			void OnCameraViewStopped();
			Mat OnCameraFrame(ICvCameraViewFrame inputFrame);
		}
		private protected sealed class Frame : Java.Lang.Object, ICvCameraViewFrame
		{
			readonly Mat rgba;
			public Frame(Mat rgba) { this.rgba = rgba; }
			public Mat Rgba() => rgba;
		}
	}

	public class JavaCameraView : CameraBridgeViewBase
	{
		public JavaCameraView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected Camera MCamera { get; set; }
		// Opens the camera; each photo the host gives becomes a preview frame for the listener, and the camera waits for the next one.
		protected override bool ConnectCamera(int width, int height)
		{
			MCamera = Camera.Open(CameraIndex);
			MCamera.StartPreview();
			void Deliver(byte[] bytes)
			{
				var bmp = global::Android.Graphics.BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
				var m = new Mat(bmp?.Height ?? height, bmp?.Width ?? width, CvType.Cv8uc4) { Picture = bytes };
				if (MCamera != null) Device.PendingPhoto = Deliver;
				// The Mat that OnCameraFrame returns is dropped here, while OpenCV draws the
				// returned frame on the view.
				Listener?.OnCameraFrame(new Frame(m));
			}
			Device.PendingPhoto = Deliver;
			return true;
		}
		private protected override void DisconnectCamera()
		{
			Device.PendingPhoto = null;
			MCamera?.StopPreview();
			MCamera?.Release();
			MCamera = null;
		}
	}
}

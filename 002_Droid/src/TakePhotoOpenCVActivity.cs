/*
 * Shows a landscape camera preview and saves one photo to the path passed in the "output" intent
 * extra. In crop mode each frame is edge-detected and the largest contour is outlined. When that
 * contour is a large convex quadrilateral, a save is requested automatically, and on save the
 * quadrilateral is perspective-warped into a rectangle. The UI sets flags such as
 * _savebuttonPressed and _cropOn. OnCameraFrame reads them on the camera thread, captures the
 * frame into _currentOrgPic, and posts SavePhoto to the UI thread. SavePhoto writes the file, sets
 * the result and finishes the activity.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Android.Views;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Java.Lang;
using Org.Opencv.Android;
using Org.Opencv.Core;
using Org.Opencv.Imgproc;
using Org.Opencv.Utils;
using Boolean = System.Boolean;
using Exception = System.Exception;
using Math = System.Math;
using Mat = Org.Opencv.Core.Mat;
using Object = Java.Lang.Object;
using PorterDuff = Android.Graphics.PorterDuff;
using Size = Org.Opencv.Core.Size;
using Point = Org.Opencv.Core.Point;
using Rect = Org.Opencv.Core.Rect;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// FinishPhotoSession switches back to portrait before finishing.
	/// </summary>
	[Activity(Label = "", ScreenOrientation = ScreenOrientation.SensorLandscape)]
	public class TakePhotoOpenCVActivity : Activity, CameraBridgeViewBase.ICvCameraViewListener2, View.IOnClickListener
	{
		private OpenCVJavaCameraView _openCvCameraView;
		private MyBaseLoaderCallback _loaderCallback;
		private Mat _intermediateMat;
		private string _photoFile;
		private string _verificationNumber;
		private Button _buttonTakePic;
		private Button _buttonCropOnOff;
		private Button _buttonFlashOnOff;
		private MatOfPoint _currentContour;
		private Mat _currentOrgPic;
		/// <summary>
		/// Starts true to match the torch that OnCameraViewStarted switches on.
		/// </summary>
		private bool _flashOn = true;
		private bool _cropOn;
		/// <summary>
		/// Set from the UI and consumed by the next OnCameraFrame call, which clears it.
		/// </summary>
		private bool _savebuttonPressed;
		/// <summary>
		/// While true, OnCameraFrame hands frames through untouched and does no detection or
		/// capture.
		/// </summary>
		private bool _savingInprogress;

		private ImageView _ivPreview;

		private Bitmap _bmpPreview;
		private FrameLayout _previewRootView;
		private Button _cancelButton;
		private Button _saveButton;
		private Button _redoButton;

		private Mat _rgba;
		private Mat _rgbaF;
		private Mat _rgbaT;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);


			RequestWindowFeature(WindowFeatures.NoTitle);
			Window.AddFlags(WindowManagerFlags.Fullscreen);
			// Imwrite writes the saved image to this path.
			_photoFile = Intent.GetStringExtra("output");
			_verificationNumber = Intent.GetStringExtra("param_verification_number");
			
			SetContentView(Resource.Layout.layout_cvcamera_view);
			var txtCamerainfo = FindViewById<TextView>(Resource.Id.txtCamerainfo);
			if (txtCamerainfo != null && !string.IsNullOrEmpty(_verificationNumber))
			{
				txtCamerainfo.SetText(StringResourceAccessor.GetString("VERIFICATION_NUMBER")+": " + _verificationNumber, TextView.BufferType.Normal);
				txtCamerainfo.SetShadowLayer(0.01f, -2.0f, 2.0f, Color.Black); 
			} else {
				txtCamerainfo.SetText("", TextView.BufferType.Normal);
			}

			_buttonTakePic = FindViewById<Button>(Resource.Id.btnSnap);
			// Only raises the flag; the picture is taken on the next camera frame.
			_buttonTakePic.Click += delegate {
				SavePhotoPressed();
			};

			_buttonCropOnOff = FindViewById<Button>(Resource.Id.btnCrop);
			_buttonCropOnOff.Click += delegate
			{
				CropOnOff();
			};

			_buttonFlashOnOff = FindViewById<Button>(Resource.Id.btnflash);
			_buttonFlashOnOff.Click += delegate
			{
				FlashOnOff();
			};

	
			_openCvCameraView = FindViewById<OpenCVJavaCameraView>(Resource.Id.activity_surface_view);
			_openCvCameraView.Visibility = ViewStates.Visible;
			_openCvCameraView.SetCvCameraViewListener(this);
			_openCvCameraView.SetCameraIndex(99);

			_previewRootView = (FrameLayout)this.LayoutInflater.Inflate(Resource.Layout.layout_previewtakephoto, null);
			_previewRootView.SetBackgroundColor(Color.Black);
			_ivPreview = _previewRootView.FindViewById<ImageView>(Resource.Id.imagepreview);

			
			_saveButton = _previewRootView.FindViewById<Button>(Resource.Id.savePressed);
			_saveButton.SetOnClickListener(this);
			
			_cancelButton = _previewRootView.FindViewById<Button>(Resource.Id.cancelPressed);
			_cancelButton.SetOnClickListener(this);
			_redoButton = _previewRootView.FindViewById<Button>(Resource.Id.redoPressed);
			_redoButton.SetOnClickListener(this);


			// Must exist before OnResume, because InitOpenCV passes it on every resume.
			_loaderCallback = new MyBaseLoaderCallback(this, _openCvCameraView);

		}

		protected override void OnPause()
		{
			base.OnPause();
			// Stops frame delivery while paused; OnResume starts the view again through
			// InitOpenCV.
			if (_openCvCameraView != null)
				_openCvCameraView.DisableView();

		}


		protected override void OnResume()
		{
			base.OnResume();
			InitOpenCV();
		}

		protected void InitOpenCV()
		{
			if (!OpenCVLoader.InitDebug())
			{
				//we asynchronously use the OpenCV Manager Service to perform all our library loading and initialisation for us
				OpenCVLoader.InitAsync("3.0.0", this, _loaderCallback);
			}
			else
			{
				//called if the Library is already loaded for us (OpenCVLoader.InitDebug())
				_loaderCallback.OnManagerConnected(LoaderCallbackInterface.Success);
			}
		}

		private Mat GetRgba(CameraBridgeViewBase.ICvCameraViewFrame frame)
		{
			return frame.Rgba();
		}


		public Mat OnCameraFrame(CameraBridgeViewBase.ICvCameraViewFrame frame)
		{
			Utilities.WriteLine("Enter OnCameraFrame");

			// Runs once per press, because the flag is cleared at once.
			if (_savebuttonPressed && !_savingInprogress)
			{
				_savebuttonPressed = false;

				if (_cropOn && _currentOrgPic != null && _currentContour != null)
				{
					// Cloned so the captured image is held in its own Mat.
					_currentOrgPic = _currentOrgPic.Clone();

					// The warp here only checks that the contour has 4 points. On null the capture
					// is dropped, the live frame is shown, and _savingInprogress stays false, so
					// detection goes on. SavePhoto computes the warp again.
					if(GetWarpedImage(_currentOrgPic, _currentContour) == null) {
						_currentOrgPic.Release();
						_currentOrgPic = GetRgba(frame);
						return _currentOrgPic;
					}

					// Disabling the view and saving happen on the UI thread. The flag set next
					// makes later frames bypass processing until then.
					Helpers.SafeRunOnUiThread(this, () => {
						_openCvCameraView.DisableView();
						SavePhoto();
					});

					_savingInprogress = true;
					return _currentOrgPic;
				}
				// Outside crop mode this holds the last frame stored by the preview branch below.
				if(_currentOrgPic != null) {
					_currentOrgPic = _currentOrgPic.Clone();
					Helpers.SafeRunOnUiThread(this, () => {
						_openCvCameraView.DisableView();
						SavePhoto();
					});
					_savingInprogress = true;
					return _currentOrgPic;
				}
				_savingInprogress = true;
				// With no earlier frame, this frame's copy is kept but no SavePhoto is posted.
				_currentOrgPic = GetRgba(frame).Clone();
				return _currentOrgPic;
			} 

			if(_savingInprogress)
			{
				return GetRgba(frame);
			}

			if (!_cropOn) {
				_currentOrgPic = GetRgba(frame);
				return _currentOrgPic;
			}

			// Frees the previous frame's clone before it is replaced.
			if (_currentOrgPic != null)
			{
				_currentOrgPic.Release();
			}
			Utilities.WriteLine("OnCameraFrame get Rgba Mat");
			_intermediateMat = GetRgba(frame);
			Utilities.WriteLine("OnCameraFrame done get Rgba Mat");
			Utilities.WriteLine("OnCameraFrame clone and manipulate image");
			// Keeps an unmarked copy for warping; the outline is drawn only onto _intermediateMat.
			_currentOrgPic = _intermediateMat.Clone();


			var dst = new Mat();
			var edges = new Mat();
			var blur = new Mat();
			var lest = new Mat();
			// Half size, for example 1280x720 becomes 640x360. PyrDown followed by PyrUp blurs
			// away fine noise before edge detection.
			var preSub = new Mat(new Size(_intermediateMat.Width() / 2, _intermediateMat.Height() / 2), _intermediateMat.Type());
		
			Imgproc.PyrDown(_intermediateMat, preSub, preSub.Size());
			Imgproc.PyrUp(preSub, _intermediateMat, _intermediateMat.Size());

			Imgproc.CvtColor(_intermediateMat, dst, Imgproc.ColorBgr2gray);

			Imgproc.Blur(dst, blur, new Size(3, 3));
			// A 3x3 box blur, then Canny with thresholds 50 and 200, turns the grey image into a
			// binary edge map.
			Imgproc.Canny(blur, edges, 50, 200);


			var hierarchy = new Mat();
			var contours = new Android.Runtime.JavaList<MatOfPoint>();
			// RetrList returns every contour without nesting. ChainApproxSimple keeps only the end
			// points of straight runs.
			Imgproc.FindContours(edges, contours, hierarchy, Imgproc.RetrList, Imgproc.ChainApproxSimple);

			Utilities.WriteLine("OnCameraFrame Number of contours: " + contours.Count);
		
			// Sorts by area, largest first; only the first contour is examined below.
			var ordered = contours.OrderByDescending(s => Imgproc.ContourArea(s));
			Utilities.WriteLine("OnCameraFrame Number of contours sorted ");
			if (ordered.Any())
			{
				bool drawRed = false;
				using(var firstEnum = ordered.GetEnumerator())
				{
					Utilities.WriteLine("OnCameraFrame check arclen and do approxPolyDP B");
					if(firstEnum.MoveNext())
					{
						var maxContour = firstEnum.Current;
						Utilities.WriteLine("OnCameraFrame check arclen and do approxPolyDP ");
						// ArcLength needs float points, hence the MatOfPoint2f copy, which is
						// released right after use.
						var contourF = new MatOfPoint2f(maxContour.ToArray());
						var arclen = Imgproc.ArcLength(contourF, true);
						contourF.Release();
						Utilities.WriteLine("ArcLen is calculated");
						// Tolerance is 2% of the closed perimeter, for example a perimeter of 2000
						// px allows 40 px of deviation.
						_currentContour = ApproxPolyDP(maxContour, arclen * 0.02, true);

						Utilities.WriteLine("OnCameraFrame check arclen and do approxPolyDP done");

						//Kolla så bilden är stor nog samt att innehålla 4 linjer
						if (_currentContour != null && _currentContour.ToArray().Count() == 4 && System.Math.Abs(Imgproc.ContourArea(_currentContour)) > 1000 && Imgproc.IsContourConvex(_currentContour))

						{
							Utilities.WriteLine("OnCameraFrame check arclen and do approxPolyDP ");

							var maxCont = new Android.Runtime.JavaList<MatOfPoint>();
							maxCont.Add(_currentContour);

							Utilities.WriteLine("DrawCountours: " + maxContour.Size().Area());
							// Draws the accepted quadrilateral in green, 10 px thick, onto the
							// frame that is returned for display.
							Imgproc.DrawContours(_intermediateMat, maxCont, 0, new Scalar(0, 255, 0), 10);
							Utilities.WriteLine("DrawCountours done: " + maxContour.Size().Area());
							drawRed = true;
							// In crop mode a detected document saves itself, so the next frame
							// performs the capture.
							if (_cropOn)
							{
								SavePhotoPressed();
							}

						}
					}
					// A rejected approximation is still outlined, so the user sees what was found.
					if (!drawRed && _currentContour != null)
					{
						var maxCont = new Android.Runtime.JavaList<MatOfPoint>();
						maxCont.Add(_currentContour);

						Imgproc.DrawContours(_intermediateMat, maxCont, 0, new Scalar(0, 255, 0), 10);

					}
				}
			}

			// Per-frame temporaries are freed here; the drawn frame stays alive as the display
			// output.
			preSub.Release();
			hierarchy.Release();
			edges.Release();
			dst.Release();
			blur.Release();
			lest.Release();
			foreach (var c in contours)
				c.Release();

			return _intermediateMat;
		}

		public override void OnBackPressed()
		{
			base.OnBackPressed();
			// Removes the preview overlay and lets frame processing resume.
			if (_savingInprogress)
			{
				((ViewGroup)Window.DecorView).RemoveView(_previewRootView);
				_savingInprogress = false;
			}
		}
		

		public void OnClick(View v)
		{
			if (v == _ivPreview)
			{
				((ViewGroup)Window.DecorView).RemoveView(_previewRootView);
				_ivPreview = null;
				_savingInprogress = false;
			}
			else if (v == _saveButton)
			{
				// SavePhoto finishes the activity after writing.
				SavePhoto();
				_cropOn = false;
			} 
			else if (v == _cancelButton)
			{
				SetResult(Result.Canceled);
				FinishPhotoSession();
			} 
			else if (v == _redoButton)
			{
				// Leaves crop mode, removes the overlay and clears the saving flag so frames are
				// processed again.
				_cropOn = false;
				((ViewGroup)Window.DecorView).RemoveView(_previewRootView);
				_savingInprogress = false;
			}

		}

		private void CropOnOff()
		{
			Helpers.SafeRunOnUiThread(this, () => {
				// Toggled on the UI thread. In crop mode the snap button is hidden, since a
				// detection saves by itself.
				_cropOn = !_cropOn;

				_buttonTakePic.Visibility = _cropOn ? ViewStates.Gone : ViewStates.Visible;

				_buttonCropOnOff.SetBackgroundResource(_cropOn ? Resource.Drawable.i_crop_over_green : Resource.Drawable.i_crop_green);
			});
		}

		private void FlashOnOff()
		{
			_flashOn = !_flashOn;
			_buttonFlashOnOff.SetBackgroundResource(_flashOn ? Resource.Drawable.i_flashon_activate : Resource.Drawable.i_flashoff_activate);
			// Any camera error here is ignored inside SetFlashTorch.
			_openCvCameraView.SetFlashTorch(_flashOn);
		}

		private void SavePhotoPressed()
		{
			_savebuttonPressed = true;
		}

		private void FinishPhotoSession()
		{
			RequestedOrientation = ScreenOrientation.Portrait;
			Finish();
		}


		private void SavePhoto()
		{
			if (!_cropOn)
			{
				try
				{
					var newMat1 = new Mat();
					Utilities.WriteLine("PIC: " + _currentOrgPic);
					// The frame is RGBA and Imwrite expects BGR channel order, hence the
					// conversion.
					Imgproc.CvtColor(_currentOrgPic, newMat1, Imgproc.ColorRgba2bgr);
					Org.Opencv.Imgcodecs.Imgcodecs.Imwrite(_photoFile, newMat1);
					newMat1.Release();
					_currentOrgPic.Release();
				}
				catch (Exception e)
				{
					// A failed write is only logged; the result is still Ok and the activity still
					// finishes.
					Utilities.WriteLine("Failed to save photo: {0}", e.Message);
				}
				SetResult(Result.Ok);
				FinishPhotoSession();
				return;
			}

			try
			{
				try
				{
					var srcBitmap = GetWarpedImage(_currentOrgPic, _currentContour);
					if (srcBitmap == null)
					{
						// Returns without setting a result or finishing the activity.
						return;
					}
					var bgrMat = new Mat();
					Imgproc.CvtColor(srcBitmap, bgrMat, Imgproc.ColorRgba2bgr);
					Org.Opencv.Imgcodecs.Imgcodecs.Imwrite(_photoFile, bgrMat);
					bgrMat.Release();
					srcBitmap.Release();
					
					_currentOrgPic.Release();
				}
				catch (Exception e)
				{
					Utilities.WriteLine("Failed to save photo: {0}", e.Message);
				}
				SetResult(Result.Ok);
				FinishPhotoSession();

			}
			catch (Exception e) {
				Utilities.WriteLine("Error when cropping, warping and saving file {0}: {1}", _photoFile, e.Message);
			}
		}


		private Mat GetWarpedImage(Mat image, MatOfPoint contour)
		{	
			// The warp output size is taken from the dimensions of this bounding rectangle.
			var rect = Imgproc.BoundingRect(_currentContour);
			var touppoints = _currentContour.ToArray();
			//Vi ska ha exakt 4 punkter
			if (touppoints.Count() != 4)
				return null;

			//Dela in våra hörn i 4 
			var maxSum = 0.0;
			var minSum = 0.0;
			var minSet = false;

			// Finds the smallest and largest X+Y among the corners. With Y pointing down, these
			// are the corners nearest the top-left and the bottom-right. Example with (10,10),
			// (200,15), (205,300) and (12,290): the sums are 20, 215, 505 and 302, so the min is
			// (10,10) and the max is (205,300).
			System.Array.ForEach(touppoints, obj => {
				if (obj.X + obj.Y > maxSum) {
					maxSum = obj.X + obj.Y;
				}
				if(minSet) 
				{
					if (obj.X + obj.Y < minSum) {
						minSum = obj.X + obj.Y;
					} 
				}
				else 
				{
					minSet = true;
					minSum = obj.X + obj.Y;
				}

			});

			// First returns the earliest point whose sum matches exactly.
			var maxTouchpointSum = touppoints.First(p => p.X + p.Y == maxSum);
			var minTouchpointSum = touppoints.First(p => p.X + p.Y == minSum);

			int idx_ljus = 0, idx_mörk = 0, pointright = 0, pointleft = 0, optionIndex = 0, otherIndex = 0;
			var optionA_ljus = 0.0;
			var foundOption = false;
			var otherOption = 0.0;


			///Dela in resterande hörn till höger och vänster
			for (int i = 0; i < touppoints.Count(); i++)
			{
				var o = touppoints[i];
				if (o == maxTouchpointSum)
				{
					idx_ljus = i;
				}
				else if (o == minTouchpointSum)
				{ 
					idx_mörk = i;
				}
				else
				{
					// The two leftover corners are compared by X-Y.
					if (!foundOption)
					{
						foundOption = true;
						optionA_ljus = o.X - o.Y;
						optionIndex = i;
					}
					else
					{
						otherOption = o.X - o.Y;
						otherIndex = i;
					}
				}
			}

			// The larger X-Y goes to pointleft. In the example, (200,15) gives 185 and goes to
			// pointleft, while (12,290) gives -278 and goes to pointright.
			pointleft = optionA_ljus > otherOption ? optionIndex : otherIndex;
			pointright = optionA_ljus < otherOption ? optionIndex : otherIndex;

			var width = rect.Height;
			var height = rect.Width;

			//Formel för avstånd mellan 2 punkter
			var kant1 = Math.Sqrt(Math.Pow((touppoints[idx_ljus].X - touppoints[pointright].X), 2) + Math.Pow((touppoints[idx_ljus].Y - touppoints[pointright].Y), 2));
			var kant2 = Math.Sqrt(Math.Pow((touppoints[pointleft].X - touppoints[idx_mörk].X), 2) + Math.Pow((touppoints[pointleft].Y - touppoints[idx_mörk].Y), 2));
			var bredd = Math.Max(kant1, kant2);

			// Example: kant3 is about 285.0 and kant4 about 280.0, so höjd is about 285.0.
			var kant3 = Math.Sqrt(Math.Pow((touppoints[pointleft].X - touppoints[idx_ljus].X), 2) + Math.Pow((touppoints[pointleft].Y - touppoints[idx_ljus].Y), 2));
			var kant4 = Math.Sqrt(Math.Pow((touppoints[idx_mörk].X - touppoints[pointright].X), 2) + Math.Pow((touppoints[idx_mörk].Y - touppoints[pointright].Y), 2));
			var höjd = Math.Max(kant3, kant4);

			///Sätt vilka punkter i vektorn som ska användas som början av trapetsen, 4 koordinater
			Android.Runtime.JavaList<Point> trapetsA = new Android.Runtime.JavaList<Point>();
			// Source order must match the destination corners below. In the example, (10,10) maps
			// to (0,0), (200,15) to (bredd-1,0), (205,300) to (bredd-1,höjd-1) and (12,290) to
			// (0,höjd-1).
			trapetsA.Add(touppoints[idx_mörk]);
			trapetsA.Add(touppoints[pointleft]);
			trapetsA.Add(touppoints[idx_ljus]);
			trapetsA.Add(touppoints[pointright]);

			var trapets = Converters.Vector_Point2f_to_Mat(trapetsA);

			Android.Runtime.JavaList<Point> quad_pts = new Android.Runtime.JavaList<Point>();
			quad_pts.Add(new Point(0, 0));
			quad_pts.Add(new Point(bredd - 1, 0));
			quad_pts.Add(new Point(bredd - 1, höjd - 1));
			quad_pts.Add(new Point(0, höjd - 1));

			var squear = Converters.Vector_Point2f_to_Mat(quad_pts);
			var warped = new Org.Opencv.Core.Mat(height, width, CvType.Cv8uc4);
			var M = Imgproc.GetPerspectiveTransform(trapets, squear);
			// The dsize argument (bredd by höjd) sets the output size. The caller must release the
			// returned Mat.
			Imgproc.WarpPerspective(_currentOrgPic, warped, M, new Org.Opencv.Core.Size(bredd, höjd));
			M.Release();
			return warped;
		}

		private double Angle(Point pt1, Point pt2, Point pt0)
		{
			// Returns the cosine of the angle at pt0 between the rays to pt1 and pt2. For example,
			// (1,0) and (0,1) around (0,0) give 0, a right angle. The 1e-10 avoids division by
			// zero for zero-length rays.
			var dx1 = pt1.X - pt0.X;
			var dy1 = pt1.Y - pt0.Y;
			var dx2 = pt2.X - pt0.X;
			var dy2 = pt2.Y - pt0.Y;
			return ((dx1 * dx2 + dy1 * dy2) / Math.Sqrt((dx1 * dx1 + dy1 * dy1) * (dx2 * dx2 + dy2 * dy2) + 1e-10));
		}

		private void ExtractChannel(Mat source, Mat outMat, int channelNum)
		{
			var sourceList = new Android.Runtime.JavaList<Mat>();
			var outChannel = new Android.Runtime.JavaList<Mat>();
			
			Org.Opencv.Core.Core.Split(source, sourceList);
			// Allocates a single-channel Mat the size of the source's first channel.
			outChannel.Add(new Mat(sourceList.ElementAt(0).Size(), sourceList.ElementAt(0).Type()));

			// A from-to pair copying source channel channelNum into output channel 0; for example,
			// 2 selects the third channel.
			var fromTo = new Org.Opencv.Core.MatOfInt(channelNum, 0);

			Org.Opencv.Core.Core.MixChannels(sourceList, outChannel, fromTo);
			Org.Opencv.Core.Core.Merge(outChannel, outMat);
		}

		private MatOfPoint ApproxPolyDP(MatOfPoint curve, double epsilon, bool closed)
		{
			// OpenCV's ApproxPolyDP works on float points, so the integer contour is converted in
			// and out.
			var tempCurve = new MatOfPoint2f();
			Imgproc.ApproxPolyDP(new MatOfPoint2f(curve.ToArray()), tempCurve, epsilon, closed);
			return new MatOfPoint(tempCurve.ToArray());
		}

		public static Android.Runtime.JavaList<MatOfPoint> GetSquareContours(Android.Runtime.JavaList<MatOfPoint> contours)
		{
			// Returns null rather than an empty list when no contour qualifies.
			Android.Runtime.JavaList<MatOfPoint> ret = null;
			foreach (var maxcontour in contours)
			{
				if (IsContourSquare(maxcontour))
				{
					if (ret == null)
						ret = new Android.Runtime.JavaList<MatOfPoint>();
					ret.Add(maxcontour);
				}

			}
			return ret;
		}

		public static Boolean IsContourSquare(MatOfPoint thisContour)
		{
			Rect ret = null;
			var tempContour = new MatOfPoint2f();
			var maxCont = new MatOfPoint();
			var polyCont = new MatOfPoint2f();

			thisContour.ConvertTo(tempContour, CvType.Cv32fc2);

			// Tolerance is fixed at 2 px, independent of contour size.
			Imgproc.ApproxPolyDP(tempContour, polyCont, 2, true);
			polyCont.ConvertTo(maxCont, CvType.Cv32s);

			// BoundingRect is reached only with 4 vertices and its result is never null, so the
			// answer is just the vertex count test; angles and side lengths are not checked.
			if (maxCont.ToArray().Count() == 4)
			{
				ret = Imgproc.BoundingRect(maxCont);
			}

			
			return ret != null;
		}

		public void OnCameraViewStarted(int width, int height)
		{
			_intermediateMat = new Mat();

			_openCvCameraView.SetCameraDisplayOrientation(this);
			// The torch starts on, matching _flashOn's initial value.
			_openCvCameraView.SetFlashTorch(true);
		}


		public void OnCameraViewStopped()
		{
			if (_intermediateMat != null)
				_intermediateMat.Release();

			// Nulled so a later release is not attempted twice.
			_intermediateMat = null;
		}

	}
}

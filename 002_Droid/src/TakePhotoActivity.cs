/*
 * Runs a full-screen capture screen on the legacy Android Camera API and returns the photo to the
 * calling activity. Intent extras choose the preferred camera, long-photo mode and the output
 * path. OnCreate resolves a camera id and wires the buttons. SurfaceCreated opens and binds the
 * camera, and SurfaceChanged configures sizes and focus and starts the preview. A shutter press
 * goes through OnClick, and through OnAutoFocus when focus is manual, to OnPictureTaken, which
 * keeps the JPEG bytes and swaps the visible buttons. In normal mode Save hands the bytes and a
 * rotation to the Application object; in long-photo mode each Add appends a shot, and Save
 * stitches all shots into one JPEG written to the output path on a background task.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Support.V4.Content;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Color = Android.Graphics.Color;
using Camera = Android.Hardware.Camera;
using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;


namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// The activity itself is the listener for picture, click, surface, autofocus and touch events,
	/// so every callback shares the fields below.
	/// </summary>
	[Activity(Label = "TakePhotoActivity")]
    public class TakePhotoActivity : Android.App.Activity, Camera.IPictureCallback, View.IOnClickListener, ISurfaceHolderCallback, Camera.IAutoFocusCallback, View.IOnTouchListener
    {
        /// <summary>
        /// Null until SurfaceCreated opens it, again after OnPause releases it, and briefly during
        /// a camera switch; OnClick ignores every button while it is null.
        /// </summary>
        protected Camera _camera = null;
        protected TakePhotoSurfaceView _surfaceView;

        /// <summary>
        /// Index returned by FindCamera; -1 means no camera was found.
        /// </summary>
        protected int _camId = -1;
        protected Button _saveButton, _addButton, _cancelButton, _takePhotoButton, _takeNewPhototButton, _switchCameraButton, _backButton, _flashButton;
        protected TextView _prevImageTextView;
        /// <summary>
        /// JPEG bytes of the most recent capture, set by OnPictureTaken; Add clears it once the
        /// shot has been appended to _picsTaken.
        /// </summary>
        protected byte[] _pictureTaken;
        /// <summary>
        /// Bitmap currently shown in the strip preview; CreateBottomImageAndShow replaces it and
        /// recycles the previous one.
        /// </summary>
        protected Bitmap _prev_bmp;
        protected Application _app;
        /// <summary>
        /// Long-photo mode prefers the back camera, shows the strip preview and Add button, and
        /// makes Save stitch several shots.
        /// </summary>
        protected bool _takeLongPhoto;
        /// <summary>
        /// Path from the "output" extra; only the long-photo branch of Save writes to it.
        /// </summary>
        protected string _photoFile;
        /// <summary>
        /// Set by SetupCameraSizes when only the plain auto focus mode is available; in that case a
        /// shutter press triggers AutoFocus and the picture is taken from OnAutoFocus.
        /// </summary>
        protected bool _manualAutoFocus;
        protected CameraFacing _cameraFacing;
        protected ImageView _prevImageView;
        /// <summary>
        /// Shots accepted so far in long-photo mode, in capture order; Save decodes and joins them
        /// in this order.
        /// </summary>
        protected List<byte[]> _picsTaken = new List<byte[]>();
        /// <summary>
        /// Picture size chosen by GetOptimalPictureSize and written into the camera parameters.
        /// </summary>
        protected Camera.Size _camSize;
        /// <summary>
        /// Defaults to true and is forced false in long-photo mode; together with a front camera it
        /// makes GetOptimalPictureSize take the first listed size.
        /// </summary>
        protected bool _takeProfilePicture = true;
        /// <summary>
        /// True while a shutter press waits for autofocus; OnAutoFocus shoots only when this is set
        /// and focus succeeded, and OnPictureTaken clears it.
        /// </summary>
        protected bool _takePicInProgress;
        /// <summary>
        /// Shown while Save runs; it cannot be cancelled, so the screen stays blocked until the
        /// background task dismisses it.
        /// </summary>
        protected ProgressDialog _progressDlg;

        /// <summary>
        /// Drives the preview centre chosen in OnCreate and the extra 180-degree correction applied
        /// to front-camera shots in landscape.
        /// </summary>
        protected bool isUsingPortrait()
        {
            return Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait;
        }

        protected override void OnCreate(Bundle bundle)
        {
            Utilities.WriteLine("OnCreate was called");
            base.OnCreate(bundle);

            // The dialog is built up front so Save can show it on the UI thread before the
            // background work starts.
            _progressDlg = new ProgressDialog(this, Application.TheApplication.ProgressDialogTheme);
            _progressDlg.SetMessage(StringResourceAccessor.GetString("SAVING"));
            _progressDlg.Indeterminate = true;
            _progressDlg.SetCancelable(false);

            // The verification number is only displayed; it takes no part in capture.
            var verificationNumber = this.Intent.GetStringExtra("param_verification_number");
            _takeProfilePicture = this.Intent.GetBooleanExtra("param_front_camera", true);
            _takeLongPhoto = this.Intent.GetBooleanExtra("param_long_photo", false);
            _photoFile = this.Intent.GetStringExtra("output");

            // Long-photo mode overrides the front-camera request, so the back camera is preferred
            // there.
            if (_takeLongPhoto)
            {
                _takeProfilePicture = false;
            }

            // This is only a preference: FindCamera falls back to another camera and overwrites
            // _cameraFacing when none faces this way.
            if (_takeProfilePicture)
            {
                _cameraFacing = CameraFacing.Front;
            }
            else
            {
                _cameraFacing = CameraFacing.Back;
            }

            // Finish only schedules the activity's end, so the rest of OnCreate still runs and
            // builds the layout.
            if (!AquireCamera())
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("NO_CAMERA_AVAILABLE"), ToastLength.Short).Show();
                SetResult(Result.Canceled);
                Finish();
            }

            // Save stores the normal-mode result in this Application instance.
            _app = (Application)this.ApplicationContext;

            //Params
            this.RequestWindowFeature(WindowFeatures.NoTitle);
            // The no-title feature and this flag are set before SetContentView, which Android
            // requires for RequestWindowFeature.
            this.Window.AddFlags(WindowManagerFlags.Fullscreen);

            SetContentView(Resource.Layout.takephoto);

            var verificationNumberTextView = FindViewById<TextView>(Resource.Id.textViewVerificationNumber);
            if (verificationNumberTextView != null && !String.IsNullOrEmpty(verificationNumber))
            {
                verificationNumberTextView.SetText(StringResourceAccessor.GetString("VERIFICATION_NUMBER") + ": " + verificationNumber, TextView.BufferType.Normal);
                // A small offset black shadow on the label.
                verificationNumberTextView.SetShadowLayer(0.01f, -2.0f, 2.0f, Color.Black);
            }
            else
            {
                verificationNumberTextView.SetText("", TextView.BufferType.Normal);
            }

            // The "no previous image" label and the strip show only in long-photo mode; otherwise
            // they and their container are removed from layout.
            _prevImageTextView = FindViewById<TextView>(Resource.Id.textViewNoImage);
            _prevImageTextView.SetText(StringResourceAccessor.GetString("NO_PREV_IMAGE"), TextView.BufferType.Normal);
            _prevImageView = FindViewById<ImageView>(Resource.Id.prev_imageView);
            if (!_takeLongPhoto)
            {
                _prevImageView.Visibility = ViewStates.Gone;
                _prevImageTextView.Visibility = ViewStates.Gone;
                FindViewById<FrameLayout>(Resource.Id.imageContainer).Visibility = ViewStates.Gone;
            }
            else
            {
                // Invisible rather than Gone keeps the strip's laid-out size, which
                // CreateBottomImageAndShow uses for sampling and cropping before the first Add
                // makes it visible.
                _prevImageView.Visibility = ViewStates.Invisible;
            }
            
            // Every button gets this activity as both click listener and touch listener; the touch
            // handler only tints the button while it is pressed.
            _takePhotoButton = (Button)FindViewById(Resource.Id.takePhoto);
            _takePhotoButton.SetOnClickListener(this);
            _takePhotoButton.SetOnTouchListener(this);

            // Save, Add, Cancel, Back and Take New belong to the review state and start hidden
            // until a picture is taken.
            _saveButton = (Button)FindViewById(Resource.Id.saveButton);
            _saveButton.SetOnClickListener(this);
            _saveButton.Visibility = ViewStates.Invisible;
            _saveButton.SetOnTouchListener(this);

            _addButton = (Button)FindViewById(Resource.Id.addButton);
            _addButton.SetOnClickListener(this);
            _addButton.Visibility = ViewStates.Invisible;
            _addButton.SetOnTouchListener(this);

            _cancelButton = (Button)FindViewById(Resource.Id.cancelButton);
            _cancelButton.SetOnClickListener(this);
            _cancelButton.Visibility = ViewStates.Invisible;
            _cancelButton.SetOnTouchListener(this);

            _backButton = (Button)FindViewById(Resource.Id.backButton);
            _backButton.SetOnClickListener(this);
            _backButton.Visibility = ViewStates.Invisible;
            _backButton.SetOnTouchListener(this);

            _takeNewPhototButton = (Button)FindViewById(Resource.Id.takeNewPhoto);
            _takeNewPhototButton.SetOnClickListener(this);
            _takeNewPhototButton.Visibility = ViewStates.Invisible;
            _takeNewPhototButton.SetOnTouchListener(this);

            _switchCameraButton = (Button)FindViewById(Resource.Id.switchCamera);
            // The switch button is hidden in long-photo mode and on single-camera devices; hidden,
            // it gets no click listener.
            if (ShowSwitchCameraButton())
                _switchCameraButton.SetOnClickListener(this);
            else
                _switchCameraButton.Visibility = ViewStates.Invisible;
            _switchCameraButton.SetOnTouchListener(this);

            _flashButton = (Button)FindViewById<Button>(Resource.Id.flashButton);
            // Without a flash feature the button is removed and the field nulled, which is why
            // later code checks _flashButton for null.
            var supportingTorch = PackageManager.HasSystemFeature(PackageManager.FeatureCameraFlash);
            if (!supportingTorch)
            {
                _flashButton.Visibility = ViewStates.Gone;
                _flashButton = null;
            }
            else
            {
                _flashButton.SetOnClickListener(this);
                _flashButton.SetOnTouchListener(this);
            }

            // The surface holder callbacks registered here drive opening the camera and starting
            // the preview.
            _surfaceView = (TakePhotoSurfaceView)FindViewById(Resource.Id.surfaceView);
            // PushBuffers is the legacy surface type for camera preview on older Android versions.
            _surfaceView.Holder.SetType(SurfaceType.PushBuffers);
            _surfaceView.Holder.AddCallback(this);

            // _displaySize holds the display width in X and the height in Y, in the current
            // orientation; GetOptimalPictureSize also compares sizes against it.
            WindowManager.DefaultDisplay.GetSize(_displaySize);
            // In portrait, non-long mode the surface view gets the display centre, e.g. 1080x1920
            // gives 540,960; all other cases pass 0,0.
            if (isUsingPortrait() && !_takeLongPhoto)
            {
                _surfaceView.ScreenCenterX = _displaySize.X / 2;
                _surfaceView.ScreenCenterY = _displaySize.Y / 2;
            }
            else
            {
                _surfaceView.ScreenCenterX = 0;
                _surfaceView.ScreenCenterY = 0;
            }
        }

        /// <summary>
        /// Also reused after Add and Take New to decide whether the switch button may reappear.
        /// </summary>
        private bool ShowSwitchCameraButton()
        {
            if (_takeLongPhoto)
                return false;
            return Camera.NumberOfCameras > 1;
        }

        /// <summary>
        /// Gray tint on Down, cleared on Up; returning false leaves the event unconsumed so the
        /// click listener still fires.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    v.Background.SetColorFilter(Color.Gray, PorterDuff.Mode.SrcAtop);
                    v.Invalidate();
                    break;

                case MotionEventActions.Up:
                    v.Background.ClearColorFilter();
                    v.Invalidate();
                    break;
            }
            return false;
        }

        /// <summary>
        /// Only checks the camera feature and picks an id into _camId; the camera itself is opened
        /// later, in SurfaceCreated or on switch.
        /// </summary>
        private bool AquireCamera()
        {
            bool camOk = false;
            if (PackageManager.HasSystemFeature(PackageManager.FeatureCamera))
            {
                _camId = FindCamera(_cameraFacing);
                if (_camId != -1)
                    camOk = true;
            }
            return camOk;
        }

        protected override void OnResume()
        {
            Utilities.WriteLine("OnResume was called");

            base.OnResume();
        }

        /// <summary>
        /// Every pause ends the capture: the camera is released and the activity finishes with
        /// Canceled, so nothing survives going to the background.
        /// </summary>
        protected override void OnPause()
        {
            Utilities.WriteLine("OnPause was called");

            base.OnPause();

            if (_camera != null)
            {
                // The surface view loses its camera references before release so it cannot call
                // into a released camera.
                _surfaceView.Camera = null;
                _surfaceView.CameraAutoFocusCallback = null;

                _camera.StopPreview();
                _camera.Release();
                _camera = null;
            }

            SetResult(Result.Canceled);
            Finish();
        }

        protected override void OnStop()
        {
            Utilities.WriteLine("OnStop was called");
            base.OnStop();
        }

        protected override void OnRestart()
        {
            Utilities.WriteLine("OnRestart was called");
            base.OnRestart();
        }

        protected override void OnDestroy()
        {
            Utilities.WriteLine("OnDestroy was called");
            base.OnDestroy();
        }

        protected override void OnStart()
        {
            Utilities.WriteLine("OnStart was called");
            base.OnStart();
        }
        //----
        //Locate the Camera that is facing the specified direction
        private int FindCamera(CameraFacing facing)
        {
            // Returns the first camera facing the requested way. Otherwise it returns the first
            // camera facing elsewhere and updates _cameraFacing to match; -1 only when the device
            // reports no cameras. Example: Front requested and the only camera, 0, faces back: no
            // match, tempCamera is 0, so the result is 0 and _cameraFacing becomes Back.
            int cameraId = -1;
            int tempCamera = -1;
            Camera.CameraInfo backInfo = null;
            int numberOfCameras = Camera.NumberOfCameras;
            for (int i = 0; i < numberOfCameras; i++)
            {
                var info = new Camera.CameraInfo();
                Camera.GetCameraInfo(i, info);
                // A match ends the search at once; otherwise only the first non-matching camera is
                // kept as a fallback.
                if (info.Facing == facing)
                {
                    Utilities.WriteLine("Found camera {0}", i);
                    cameraId = i;
                    break;
                }
                else
                {
                    if (tempCamera == -1)
                    {
                        tempCamera = i;
                        backInfo = info;
                    }
                }
            }

            // Updating _cameraFacing matters because switching and the rotation corrections read
            // it rather than the camera info.
            if (cameraId == -1 && backInfo != null)
            {
                Utilities.WriteLine("Using fallback camera {0}", tempCamera);
                _cameraFacing = backInfo.Facing;
                cameraId = tempCamera;
            }

            return cameraId;
        }

        /// <summary>
        /// JPEG callback passed as the third TakePicture argument. It keeps the bytes and swaps the
        /// capture controls for the review controls; Add appears only in long-photo mode.
        /// </summary>
        public void OnPictureTaken(byte[] data, Camera camera)
        {
            _pictureTaken = data;

            _takePhotoButton.Visibility = ViewStates.Invisible;
            _backButton.Visibility = ViewStates.Invisible;
            _saveButton.Visibility = ViewStates.Visible;
            _cancelButton.Visibility = ViewStates.Visible;
            _takeNewPhototButton.Visibility = ViewStates.Visible;
            _switchCameraButton.Visibility = ViewStates.Invisible;
            if (_flashButton != null)
                _flashButton.Visibility = ViewStates.Invisible;
            if (_takeLongPhoto)
                _addButton.Visibility = ViewStates.Visible;
            // Clearing both flags makes the next shutter press in manual-focus mode refocus before
            // shooting.
            _takePicInProgress = false;
            _hasFocus = false;
            // Errors from stopping the preview are ignored so the review state is kept.
            try
            {
                camera.StopPreview();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the latest long-photo shot into the strip: a sampled decode sized to the view,
        /// rotation to display orientation, then a crop from the bottom to the view's proportion.
        /// </summary>
        protected void CreateBottomImageAndShow(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InJustDecodeBounds = true;
            // With InJustDecodeBounds the decode yields no bitmap and only fills options with the
            // image dimensions, which the sample-size calculation needs.
            using (Android.Graphics.Bitmap bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length, options))
            { }
            options.InJustDecodeBounds = false;
            options.InPurgeable = true;
            options.InSampleSize = ImageUtils.CalculateInSampleSize2(options, _prevImageView.Width, _prevImageView.Height);
            Android.Graphics.Bitmap bmp = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);

            Android.Hardware.Camera.CameraInfo info = new Android.Hardware.Camera.CameraInfo();
            Android.Hardware.Camera.GetCameraInfo(_camId, info);

            // Rotation is |display degrees - sensor orientation|; e.g. portrait display 0 with a
            // back sensor at 90 gives 90. A front camera in landscape, display 90 and sensor 270,
            // gives 180, then |180 - 180| = 0.
            int degrees = ImageUtils.DisplayOrientationToDegrees(WindowManager.DefaultDisplay.Rotation);
            int img_orientation = Math.Abs(degrees - info.Orientation);

            if (!isUsingPortrait() && _cameraFacing == CameraFacing.Front)
                img_orientation = Math.Abs(img_orientation - 180);
            Bitmap bmp2 = ImageUtils.RotateImage(bmp, img_orientation);

            // The old bitmap is kept until the new one is set on the view, so the view never holds
            // a recycled bitmap.
            var old_prev_bmp = _prev_bmp;
            // Target width/height of the strip, e.g. a 1000x250 view gives 4.0.
            double cropProportion = (double)_prevImageView.Width / _prevImageView.Height;
            _prev_bmp = ImageUtils.GetBitmapClippedBottom(bmp2, cropProportion);

            // The clip may return its input unchanged; the rotated bitmap is recycled only when a
            // separate clipped bitmap was made.
            if (_prev_bmp != bmp2)
            {
                bmp2.Recycle();
                bmp2.Dispose();
                bmp2 = null;
            }

            _prevImageView.SetImageBitmap(_prev_bmp);

            if (old_prev_bmp != null)
            {
                old_prev_bmp.Recycle();
                old_prev_bmp.Dispose();
            }
            // Forces a full collection so the managed wrappers of the recycled bitmaps are
            // released promptly.
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Result of the last autofocus; cleared after every capture.
        /// </summary>
        protected bool _hasFocus = false;
        /// <summary>
        /// Torch state toggled by the flash button.
        /// </summary>
        protected bool _flashOn = false;
        /// <summary>
        /// Whether the open camera lists the "torch" flash mode; decides whether the flash button
        /// reappears when capture controls return.
        /// </summary>
        protected bool _hasTorch = false;

        /// <summary>
        /// Dispatches on the clicked view's id. Every branch assumes an open camera, so while it is
        /// null even Cancel does nothing.
        /// </summary>
        public void OnClick(View v)
        {
            if (_camera == null)
            {
                return;
            }
            // With continuous or no focus control the picture is taken at once with only the JPEG
            // callback; in manual mode an unfocused camera is focused first and OnAutoFocus takes
            // the picture.
            if (v.Id == Resource.Id.takePhoto)
            {
                if (!_manualAutoFocus)
                {
                    if (_camera != null)
                    {
                        try
                        {
                            _camera.TakePicture(null, null, this);
                        }
                        catch (Exception ex)
                        {
                            Utilities.WriteLine("Take Picture failed: {0}", ex.Message);
                        }
                    }
                }
                else
                {
                    //Manual AutoFocus
                    if (!_hasFocus)
                    {
                        _takePicInProgress = true;
                        // Cancelling first restarts any focus cycle already running, so
                        // OnAutoFocus reports a fresh result.
                        _camera.CancelAutoFocus();
                        _camera.AutoFocus(this);
                    }
                    else
                    {
                        if (_camera != null)
                        {
                            try
                            {
                                _camera.TakePicture(null, null, this);
                            }
                            catch (Exception ex)
                            {
                                Utilities.WriteLine("Take Picture failed: {0}", ex.Message);
                            }
                        }
                    }
                }
            }
            else if (v.Id == Resource.Id.saveButton)
            {
                // The dialog is shown on the UI thread; decoding and file writing run on a pool
                // thread, and finishing is sent back through SafeRunOnUiThread.
                _progressDlg.Show();

                Task.Run(() =>
                {
                    try
                    {
                        Utilities.WriteLine("TakePhoto activity saving picture");

                        Android.Hardware.Camera.CameraInfo info = new Android.Hardware.Camera.CameraInfo();
                        Android.Hardware.Camera.GetCameraInfo(_camId, info);

                        // Same rotation formula as CreateBottomImageAndShow, so the saved image
                        // matches the strip preview.
                        int degrees = ImageUtils.DisplayOrientationToDegrees(WindowManager.DefaultDisplay.Rotation);
                        int img_orientation = Math.Abs(degrees - info.Orientation);
                        if (!isUsingPortrait() && _cameraFacing == CameraFacing.Front)
                            img_orientation = Math.Abs(img_orientation - 180);

                        // Normal mode does no decoding: the raw bytes and the computed rotation
                        // are stored together, and the rotation is not applied here.
                        if (!_takeLongPhoto)
                        {
                            _app.CameraPicture = new CameraPicture { ImageArray = _pictureTaken, Rotation = img_orientation };
                        }
                        else
                        {
                            // A shot still under review is appended here, so Save right after a
                            // capture includes it. After Back no new shot exists and only the
                            // added shots are stitched.
                            if (_pictureTaken != null)
                                _picsTaken.Add(_pictureTaken);

                            Bitmap bmp = null;
                            BitmapFactory.Options options = new BitmapFactory.Options();
                            // Sample size 2 halves each dimension, e.g. 4000x3000 decodes to
                            // 2000x1500, a quarter of the pixels, before several images are held
                            // at once.
                            options.InSampleSize = 2;

                            // Each shot is rotated, then folded left to right through
                            // CombineImages: ((shot0 + shot1) + shot2) and so on; a single shot is
                            // saved on its own.
                            Bitmap bmp_partial = BitmapFactory.DecodeByteArray(_picsTaken[0], 0, _picsTaken[0].Length, options);
                            bmp_partial = ImageUtils.RotateImage(bmp_partial, img_orientation);
                            if (_picsTaken.Count > 1)
                            {
                                Bitmap bmp_partial2 = BitmapFactory.DecodeByteArray(_picsTaken[1], 0, _picsTaken[1].Length, options);
                                bmp_partial2 = ImageUtils.RotateImage(bmp_partial2, img_orientation);
                                bmp = ImageUtils.CombineImages(bmp_partial, bmp_partial2);
                                for (int i = 2; i < _picsTaken.Count; i++)
                                {
                                    Bitmap bmpi = BitmapFactory.DecodeByteArray(_picsTaken[i], 0, _picsTaken[i].Length, options);
                                    bmpi = ImageUtils.RotateImage(bmpi, img_orientation);
                                    bmp = ImageUtils.CombineImages(bmp, bmpi);
                                }
                            }
                            else
                            {
                                bmp = bmp_partial;
                            }

                            // Compressed at quality 100 into memory first, then written to the
                            // file in one call.
                            var stream = new System.IO.MemoryStream();
                            bmp.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
                            Java.IO.File newFile = new Java.IO.File(_photoFile);
                            // An existing file is deleted and a missing one created; either way
                            // the FileOutputStream writes the file from empty.
                            if (newFile.Exists())
                            {
                                newFile.Delete();
                            }
                            else
                            {
                                newFile.CreateNewFile();
                            }

                            Java.IO.FileOutputStream fileOuputStream = new Java.IO.FileOutputStream(newFile);

                            fileOuputStream.Write(stream.ToArray());
                            fileOuputStream.Close();
                            fileOuputStream.Dispose();

                            // The stitched bitmap is released before the collection so its memory
                            // can be freed.
                            bmp.Recycle();
                            bmp.Dispose();
                            GC.Collect(GC.MaxGeneration);

                        }

                        // Success path: dismiss the dialog and return Ok; the caller reads the
                        // CameraPicture or the output file.
                        Helpers.SafeRunOnUiThread(this, () =>
                        {
                            _progressDlg.Dismiss();
                            SetResult(Result.Ok);
                            Finish();
                        });

                        Utilities.WriteLine("TakePhoto activity saving done");
                    }
                    catch (Exception e)
                    {
                        Helpers.SafeRunOnUiThread(this, () =>
                        {
                            _progressDlg.Dismiss();
                            Toast.MakeText(this, String.Format("Unable to prepare image: {0}", e.Message), ToastLength.Long).Show();
                            SetResult(Result.Canceled);
                            Finish();
                        });
                    }
                });
            }
            else if (v.Id == Resource.Id.addButton)
            {
                // Accepts the reviewed shot: it is appended, drawn into the strip, and
                // _pictureTaken is cleared so Save does not append it again. The capture controls
                // then return.
                if (_takeLongPhoto)
                {
                    if (_pictureTaken != null)
                    {
                        _picsTaken.Add(_pictureTaken);
                        CreateBottomImageAndShow(_pictureTaken);
                    }
                    _pictureTaken = null;
                    
                    _takePhotoButton.Visibility = ViewStates.Visible;
                    _backButton.Visibility = ViewStates.Visible;
                    _saveButton.Visibility = ViewStates.Invisible;
                    _cancelButton.Visibility = ViewStates.Invisible;
                    _takeNewPhototButton.Visibility = ViewStates.Invisible;
                    _addButton.Visibility = ViewStates.Invisible;
                    _prevImageView.Visibility = ViewStates.Visible;
                    // Once a shot exists the "no previous image" label is hidden behind the strip.
                    _prevImageTextView.Visibility = ViewStates.Invisible;
                    if (ShowSwitchCameraButton())
                        _switchCameraButton.Visibility = ViewStates.Visible;
                    if (_flashButton != null && _hasTorch)
                        _flashButton.Visibility = ViewStates.Visible;
                    
                    // Preview stops after a capture, so it must restart before the next shot;
                    // manual focus refocuses because the restarted preview is unfocused.
                    _camera.StartPreview();

                    if (_manualAutoFocus)
                    {
                        _camera.CancelAutoFocus();
                        _camera.AutoFocus(this);
                    }
                }
            }
            else if (v.Id == Resource.Id.backButton)
            {
                // Back returns to the review state without a new capture, so Save will stitch only
                // the shots already added.
                _camera.StopPreview();

                _takePhotoButton.Visibility = ViewStates.Invisible;
                _backButton.Visibility = ViewStates.Invisible;
                _saveButton.Visibility = ViewStates.Visible;
                _cancelButton.Visibility = ViewStates.Visible;
                _takeNewPhototButton.Visibility = ViewStates.Visible;
                _switchCameraButton.Visibility = ViewStates.Invisible;
                if (_flashButton != null && _hasTorch)
                    _flashButton.Visibility = ViewStates.Visible;
                if (_takeLongPhoto)
                    _addButton.Visibility = ViewStates.Visible;
            }
            else if (v.Id == Resource.Id.cancelButton)
            {
                // Cancel is available only in the review state and discards everything.
                SetResult(Result.Canceled);
                Finish();
            }
            else if (v.Id == Resource.Id.takeNewPhoto)
            {
                // Restores the capture controls and restarts the preview; _pictureTaken is left as
                // is until the next capture replaces it.
                _takePhotoButton.Visibility = ViewStates.Visible;
                _backButton.Visibility = ViewStates.Visible;
                _saveButton.Visibility = ViewStates.Invisible;
                _cancelButton.Visibility = ViewStates.Invisible;
                _takeNewPhototButton.Visibility = ViewStates.Invisible;
                _addButton.Visibility = ViewStates.Invisible;
                if (ShowSwitchCameraButton())
                    _switchCameraButton.Visibility = ViewStates.Visible;
                if (_flashButton != null && _hasTorch)
                    _flashButton.Visibility = ViewStates.Visible;
                _camera.StartPreview();
            }
            else if (v.Id == Resource.Id.switchCamera)
            {
                // The current camera is released before another is opened.
                _camera.StopPreview();
                _camera.Release();
                _camera = null;

                // The flip reads _cameraFacing, which FindCamera may have changed by fallback, so
                // on some devices the same camera is chosen again.
                if (_cameraFacing == CameraFacing.Back)
                {
                    _cameraFacing = CameraFacing.Front;
                }
                else
                {
                    _cameraFacing = CameraFacing.Back;
                }

                // On success this repeats SurfaceCreated's setup: torch check, orientation,
                // preview binding and sizes, then starts preview directly.
                bool camOk = AquireCamera();
                if (camOk)
                {
                    try
                    {
                        _camera = Camera.Open(_camId);

                        if (_camera != null)
                        {
                            if (_flashButton != null)
                            {
                                var parameters = _camera.GetParameters();
                                try
                                {
                                    var flashModes = parameters.SupportedFlashModes;
                                    if (flashModes != null)
                                    {
                                        if (!flashModes.Contains("torch"))
                                        {
                                            _flashButton.Visibility = ViewStates.Invisible;
                                            _hasTorch = false;
                                        }
                                        else
                                        {
                                            _flashButton.Visibility = ViewStates.Visible;
                                            _hasTorch = true;
                                        }
                                    }
                                    else
                                    {
                                        _flashButton.Visibility = ViewStates.Invisible;
                                        _hasTorch = false;
                                    }
                                }
                                catch
                                {
                                    _flashButton.Visibility = ViewStates.Invisible;
                                    _hasTorch = false;
                                }
                            }

                            this.SetCameraDisplayOrientation(_camId, _camera);
                            _camera.SetPreviewDisplay(_surfaceView.Holder);
                            // Sizes are set before StartPreview, since the camera API only accepts
                            // a preview size change while preview is stopped.
                            SetupCameraSizes();
                            _camera.StartPreview();
                        }
                    }
                    catch (Exception)
                    {
                        Toast.MakeText(this, StringResourceAccessor.GetString("OPEN_CAMERA_FAILED"), ToastLength.Short).Show();
                    }
                }
                else
                {
                    Toast.MakeText(this, "Unable to get camera", ToastLength.Short).Show();
                    return;
                }
            }
            else if (v.Id == Resource.Id.flashButton)
            {
                // Turning off always writes "off". Turning on needs "torch" in the supported
                // modes; if the list is null nothing happens and no toast appears.
                var parameters = _camera.GetParameters();
                if (_flashOn)
                {
                    parameters.FlashMode = "off";
                    _flashOn = false;
                    _camera.SetParameters(parameters);
                    if (_flashButton != null)
                        _flashButton.SetBackgroundResource(Resource.Drawable.flash_off);
                }
                else
                {
                    var flashModes = parameters.SupportedFlashModes;
                    if (flashModes != null)
                    {
                        if (flashModes.Contains("torch"))
                        {
                            _flashOn = true;
                            parameters.FlashMode = "torch";
                            _camera.SetParameters(parameters);
                            if (_flashButton != null)
                                _flashButton.SetBackgroundResource(Resource.Drawable.flash_on);
                        }
                        else
                        {
                            Toast.MakeText(this, "Not available", ToastLength.Short).Show();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rotates preview to match the display. Front example: sensor 270, display 0 gives (270 +
        /// 0) % 360 = 270, then (360 - 270) % 360 = 90; the negation accounts for the mirrored
        /// front preview. Back example: sensor 90, display 90 gives (90 - 90 + 360) % 360 = 0.
        /// </summary>
        public void SetCameraDisplayOrientation(int cameraId, Android.Hardware.Camera camera)
        {
            Android.Hardware.Camera.CameraInfo info = new Android.Hardware.Camera.CameraInfo();
            Android.Hardware.Camera.GetCameraInfo(cameraId, info);
            var rotation = WindowManager.DefaultDisplay.Rotation;

            // An unmatched rotation value stays at 0 degrees.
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
                result = (info.Orientation + degrees) % 360;
                result = (360 - result) % 360;
                // compensate the mirror
            }
            else
            {
                // back-facing
                result = (info.Orientation - degrees + 360) % 360;
            }
            camera.SetDisplayOrientation(result);
        }

        /// <summary>
        /// Picks preview and picture sizes and a focus mode, then commits them in one SetParameters
        /// call. Callers stop the preview first.
        /// </summary>
        private void SetupCameraSizes()
        {
            if (_camera == null)
                return;

            // Surface height over width, e.g. 1080 wide and 1920 high gives about 1.78; preview
            // sizes are compared as width over height, long side over short.
            double screenProportion = (double)_surfaceView.Height / (double)_surfaceView.Width;

            Utilities.WriteLine("SurfaceChanged was called");

            Camera.Parameters parameters = _camera.GetParameters();

            var sizesPreview = parameters.SupportedPreviewSizes;

            Android.Hardware.Camera.Size bestSize;
            IList<Android.Hardware.Camera.Size> sizes;

            // Long-photo mode takes the preview size whose ratio is closest to the surface's; best
            // starts at 100, so the first size wins unless a later one is strictly closer.
            // Example: 1920x1080 (diff about 0) beats 640x480 (diff about 0.44).
            if (_takeLongPhoto)
            {
                int bestIndex = 0;
                double best = 100;
                for (int i = 0; i < sizesPreview.Count; i++)
                {
                    double proportion = (double)sizesPreview[i].Width / (double)sizesPreview[i].Height;
                    double diff = Math.Abs(screenProportion - proportion);
                    if (diff < best)
                    {
                        best = diff;
                        bestIndex = i;
                    }
                    Utilities.WriteLine("SizePreview: {0} - {1}", sizesPreview[i].Width, sizesPreview[i].Height);
                }

                bestSize = sizesPreview[bestIndex];
                parameters.SetPreviewSize(sizesPreview[bestIndex].Width, sizesPreview[bestIndex].Height);
                Utilities.WriteLine("Best preview size used: {0} - {1}", sizesPreview[bestIndex].Width, sizesPreview[bestIndex].Height);
            }
            else
            {
                for (int i = 0; i < sizesPreview.Count; i++)
                {
                    Utilities.WriteLine("SizePreview: {0} - {1}", sizesPreview[i].Width, sizesPreview[i].Height);
                }

                // Outside long-photo mode the first listed preview size is used as is.
                bestSize = sizesPreview[0];
                parameters.SetPreviewSize(sizesPreview[0].Width, sizesPreview[0].Height);
                Utilities.WriteLine("Best preview size used: {0} - {1}", sizesPreview[0].Width, sizesPreview[0].Height);
            }

            sizes = parameters.SupportedPictureSizes;

            // The chosen preview size sets the minimum picture width in GetOptimalPictureSize.
            _camSize = GetOptimalPictureSize(sizes, bestSize);

            Utilities.WriteLine("Best picture size used: {0} - {1}", _camSize.Width, _camSize.Height);
            
            // The chosen picture size is applied the same way in both orientations.
            if (!isUsingPortrait())
            {
                parameters.SetPictureSize(_camSize.Width, _camSize.Height);
            }
            else
            {
                parameters.SetPictureSize(_camSize.Width, _camSize.Height);
            }

            for (int i = 0; i < sizes.Count; i++)
            {
                Utilities.WriteLine("Size: {0} - {1}", sizes[i].Width, sizes[i].Height);
            }

            // Continuous-picture focus is preferred because the camera refocuses itself; plain
            // auto mode needs explicit AutoFocus calls, so it sets _manualAutoFocus. With neither
            // mode the default focus mode is kept.
            _manualAutoFocus = false;
            if (PackageManager.HasSystemFeature(PackageManager.FeatureCameraAutofocus))
            {
                var supportedFocusModes = parameters.SupportedFocusModes;
                if (supportedFocusModes != null)
                {
                    if (supportedFocusModes.Contains(Camera.Parameters.FocusModeContinuousPicture))
                    {
                        parameters.FocusMode = Camera.Parameters.FocusModeContinuousPicture;
                    }
                    else if (supportedFocusModes.Contains(Camera.Parameters.FocusModeAuto))
                    {
                        parameters.FocusMode = Camera.Parameters.FocusModeAuto;
                        _manualAutoFocus = true;
                    }
                }
            }

            _camera.SetParameters(parameters);
        }

        /// <summary>
        /// Records the focus result; a pending shutter press is completed only on success. On
        /// failure no picture is taken and the pending flag stays set, so the next successful focus
        /// takes it.
        /// </summary>
        public void OnAutoFocus(bool success, Camera camera)
        {
            _hasFocus = success;
            Utilities.WriteLine("AutoFocus {0}", success);
            if (_takePicInProgress & success)
            {
                _camera.TakePicture(null, null, this);
            }
        }

        /// <summary>
        /// Called after SurfaceCreated and on every size change; the first StartPreview happens
        /// here, not in SurfaceCreated.
        /// </summary>
        public void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int width, int height)
        {
            if (_camera == null)
                return;

            // Any focus cycle is cancelled before the preview stops and the parameters change.
            if (_manualAutoFocus)
            {
                _camera.CancelAutoFocus();
            }

            _camera.StopPreview();
            SetupCameraSizes();
            // In manual-focus mode the surface view receives the camera and this callback; the
            // first autofocus starts once preview is running.
            if (_manualAutoFocus)
            {
                _surfaceView.Camera = _camera;
                _surfaceView.CameraAutoFocusCallback = this;
            }
            _camera.StartPreview();

            if (_manualAutoFocus)
            {
                _camera.AutoFocus(this);
            }
        }

        /// <summary>
        /// Filled by GetSize in OnCreate; X is the display width and Y the height.
        /// </summary>
        protected Point _displaySize = new Point();

        /// <summary>
        /// A front-camera profile shot takes the first listed size. Otherwise sizes are scanned
        /// from last to first, skipping any narrower than the preview. The first size with a
        /// long/short ratio above 1.7 that is at least as wide as the display height and as tall as
        /// the display width is returned at once. Failing that, the highest-ratio size covering the
        /// display is kept, defaulting to the last size.
        /// </summary>
        protected Android.Hardware.Camera.Size GetOptimalPictureSize(IList<Android.Hardware.Camera.Size> sizes, Android.Hardware.Camera.Size previewSizeSelected)
        {
            if (_takeProfilePicture && _cameraFacing == CameraFacing.Front)
                return sizes[0];

            float bestProp = 0;
            float prop = (float)0;
            int bestIndex = sizes.Count - 1;
            for (int i = sizes.Count - 1; i >= 0; i--)
            {
                int width = sizes[i].Width;
                int height = sizes[i].Height;

                if (width >= previewSizeSelected.Width)
                {
                    if (width > height)
                    {
                        prop = (float)width / (float)height;
                    }
                    else
                    {
                        prop = (float)height / (float)width;
                    }

                    // Example: display 1080x1920, preview 1920x1080, sizes [4000x3000, 1920x1080]:
                    // index 1 has ratio 1.78, 1920 >= 1920 and 1080 >= 1080, so 1920x1080 is
                    // returned.
                    if (prop > 1.7f && _displaySize.Y <= width && _displaySize.X <= height)
                    {
                        return sizes[i];
                    }

                    // Ties keep the size met first in the scan, i.e. the higher index, because the
                    // comparison is strict.
                    if (prop > bestProp && _displaySize.X <= width && _displaySize.Y <= height)
                    {
                        bestProp = prop;
                        bestIndex = i;
                    }
                }
            }

            return sizes[bestIndex];
        }

        /// <summary>
        /// Lets the surface view draw, opens the chosen camera, sets the flash button from the
        /// torch support, applies orientation and binds the preview display. Any exception is
        /// reported with a toast and the activity stays open.
        /// </summary>
        public void SurfaceCreated(ISurfaceHolder holder)
        {
            Utilities.WriteLine("SurfaceCreated was called");

            _surfaceView.SetWillNotDraw(false);

            try
            {
                _camera = Camera.Open(_camId);

                if (_camera != null)
                {
                    // The flash button is shown only when the camera lists "torch"; a null list or
                    // an exception hides it.
                    if (_flashButton != null)
                    {
                        var parameters = _camera.GetParameters();
                        try
                        {
                            var flashModes = parameters.SupportedFlashModes;
                            if (flashModes != null)
                            {
                                if (!flashModes.Contains("torch"))
                                {
                                    _flashButton.Visibility = ViewStates.Invisible;
                                    _hasTorch = false;
                                }
                                else
                                {
                                    _flashButton.Visibility = ViewStates.Visible;
                                    _hasTorch = true;
                                }
                            }
                            else
                            {
                                _flashButton.Visibility = ViewStates.Invisible;
                                _hasTorch = false;
                            }
                        }
                        catch
                        {
                            _flashButton.Visibility = ViewStates.Invisible;
                            _hasTorch = false;
                        }
                    }

                    this.SetCameraDisplayOrientation(_camId, _camera);

                    // In long-photo mode the surface is narrowed to its height / 1.77777 and
                    // centred, e.g. height 1920 gives width 1080. The strip container gets that
                    // width and equal side margins: on a 1200-wide surface (1200 - 1080) / 2 = 60,
                    // with a bottom margin of 5.
                    if (_takeLongPhoto)
                    {
                        //Overlay
                        var width = _surfaceView.Height / 1.77777;
                        var height = _surfaceView.Height;
                        var imageContainer = FindViewById<FrameLayout>(Resource.Id.imageContainer);
                        var layoutParamsImageContainer = new ViewGroup.MarginLayoutParams((int)width, _prevImageView.Height);
                        layoutParamsImageContainer.LeftMargin = layoutParamsImageContainer.RightMargin = (_surfaceView.Width - (int)width) / 2;
                        layoutParamsImageContainer.BottomMargin = 5;
                        _surfaceView.LayoutParameters = new FrameLayout.LayoutParams((int)width, (int)height, GravityFlags.CenterHorizontal);
                        imageContainer.LayoutParameters = new LinearLayout.LayoutParams(layoutParamsImageContainer);
                    }

                    // The preview is only bound here; SurfaceChanged configures sizes and starts
                    // it.
                    _camera.SetPreviewDisplay(_surfaceView.Holder);
                }
            }
            catch (Exception)
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("OPEN_CAMERA_FAILED"), ToastLength.Short).Show();
            }
        }

        /// <summary>
        /// Only logs; the camera is released in OnPause.
        /// </summary>
        public void SurfaceDestroyed(ISurfaceHolder holder)
        {
            Utilities.WriteLine("SurfaceDestroyed was called");
        }
    }
}

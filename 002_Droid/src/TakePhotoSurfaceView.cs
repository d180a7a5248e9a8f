/*
 * Camera preview surface that restarts autofocus on each touch-down and draws a dashed circle
 * guide around a centre point set by its owner. The owner must assign Camera and, if it wants
 * focus results, CameraAutoFocusCallback; with no camera, touches only reach the base handler. The
 * circle is drawn only while ScreenCenterX is positive.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace com.torrolix.mobile.droid
{
    public class TakePhotoSurfaceView : Android.Views.SurfaceView
    {
        protected int _screenCenterX;
        protected int _screenCenterY;
        public int ScreenCenterX
        {
            get { return _screenCenterX; }
            set { _screenCenterX = value; }
        }

        public int ScreenCenterY
        {
            get { return _screenCenterY; }
            set { _screenCenterY = value; }
        }

        public Android.Hardware.Camera Camera { get; set; }
        public Android.Hardware.Camera.IAutoFocusCallback CameraAutoFocusCallback { get; set; }

        public TakePhotoSurfaceView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public TakePhotoSurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TakePhotoSurfaceView(Context context) : base(context)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Only the initial press triggers focusing, so moves and releases do not restart it.
            if (e.Action == MotionEventActions.Down)
            {
                if (Camera != null)
                {
                    // Any focus pass in progress is cancelled before a new one starts.
                    Camera.CancelAutoFocus();
                    Camera.AutoFocus(CameraAutoFocusCallback);
                }
            }

            return base.OnTouchEvent(e);
        }

        protected override void OnDraw(Canvas canvas)
        {
            // The radius equals the X centre, so a centre at 540 gives a circle 1080 pixels wide
            // that touches both side edges.
            if (_screenCenterX > 0)
            {
                Paint paint = new Paint();
                paint.SetStyle(Paint.Style.Stroke);
                // Dashes of 7 pixels with gaps of 7 pixels, starting at phase 1.
                DashPathEffect dashPath = new DashPathEffect(new float[] { 7, 7 }, 1);
                paint.SetPathEffect(dashPath);
                paint.StrokeWidth = 5;
                canvas.DrawCircle(_screenCenterX, _screenCenterY, _screenCenterX, paint);
            }
            base.OnDraw(canvas);
        }
    }
}

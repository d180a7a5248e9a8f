/*
 * Scroll view that behaves like the standard ScrollView but writes each touch action to the log
 * before passing the event on unchanged. The four constructors mirror the base ones so the view
 * can be created from code or inflated from layout XML with or without style arguments.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using System;


namespace com.torrolix.mobile.droid
{
    public class SKScrollView: ScrollView
    {
        public SKScrollView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes): base(context, attrs, defStyleAttr, defStyleRes)
        {

        }
        public SKScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public SKScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SKScrollView(Context context) : base(context)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            Utilities.WriteLine("OnTouch in scrollview: {0}", e.Action);
            return base.OnTouchEvent(e);
        }
    }
}

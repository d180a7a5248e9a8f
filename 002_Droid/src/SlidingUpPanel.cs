/*
 * Sliding-up panel layout that, while anchored, decides whether a touch inside the scrollable top
 * content is a tap or a vertical scroll before letting the panel see it. OnInterceptTouchEvent
 * claims down events over TopViewContent so the gesture reaches OnTouchEvent, which buffers copies
 * of the down and small moves; a move beyond the threshold replays them to the content as a
 * scroll, while a release without one replays them to both the panel and the content. DragView and
 * TopViewContent are set by the owner, and touches on DragView or in other panel states go
 * straight to the base layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Net;
using Android.Database;
using Android.Provider;
using System.Timers;
using com.torrolix.mobile.core;
using Android.Media;
using Java.Lang;
using com.torrolix.mobile.core.BL;
using Android.Support.V7.App;
using Android.Content.PM;
using com.torrolix.mobile.resources;
using Android.Graphics.Drawables;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V4.Content;
using Android.Support.V7.Widget;
using Android.Webkit;
using Android.Locations;
using com.torrolix.mobile.core.jint;
using Android.Content.Res;
using Android.Support.V4.Widget;
using static Com.Sothree.Slidinguppanel.SlidingUpPanelLayout;
using Com.Sothree.Slidinguppanel;

namespace com.torrolix.mobile.droid
{
	public class SlidingUpPanel: SlidingUpPanelLayout
	{
		public View DragView
		{
			get
			{
				return _dragView;
			}
			set { _dragView = value; }
        }

        public ScrollView TopViewContent
        {
            get
            {
                return _topViewContent;
            }
            set
            {
                _topViewContent = value;
            }
        }
        private View _dragView;
        private float _yPos1;
        private float _yPos2;
        /// <summary>
        /// Vertical movement in pixels that, once exceeded, turns the buffered gesture into a
        /// scroll of the top content.
        /// </summary>
        private const int THRESHOLD_MOVE = 10;
        /// <summary>
        /// True once the current gesture has passed the threshold; reset when the finger lifts or
        /// the gesture is cancelled.
        /// </summary>
        private bool _dragging = false;
        public SlidingUpPanel(Context p0) : base(p0)
        {
        }

        protected SlidingUpPanel(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public SlidingUpPanel(Context p0, IAttributeSet p1, int p2) : base(p0, p1, p2)
        {
        }

        public SlidingUpPanel(Context p0, IAttributeSet p1) : base(p0, p1)
        {
        }

        /// <summary>
        /// Copy of the gesture's down event, kept so it can be replayed later.
        /// </summary>
        private MotionEvent _downEvent;
        /// <summary>
        /// Copies of move events received before the threshold was crossed, in arrival order.
        /// </summary>
        private List<MotionEvent> _eventList = new List<MotionEvent>();
        private ScrollView _topViewContent;
        public override bool OnTouchEvent(MotionEvent e)
        {
            Utilities.WriteLine("ACTION: {0} - {1} - {2} - {3}", new object[] { e.ActionMasked.ToString(), GetPanelState().ToString(), e.GetX(), e.GetY() });
            if (GetPanelState() == PanelState.Anchored && DragView != null)
            {
                var rect1 = new Android.Graphics.Rect();
                var rect2 = new Android.Graphics.Rect();
                DragView.GetGlobalVisibleRect(rect1);
                TopViewContent.GetGlobalVisibleRect(rect2);
                // Raw screen coordinates are compared with global visible rectangles, so the test
                // holds wherever the views sit in the hierarchy; only touches inside the content
                // but outside the drag handle are buffered.
                if (rect2.Contains((int)e.RawX, (int)e.RawY) && !rect1.Contains((int)e.RawX, (int)e.RawY))
                {
                    if (e.ActionMasked == MotionEventActions.Down)
                    {
                        _eventList.Clear();
                        _yPos1 = e.GetY();
                        // Copied with Obtain because the framework may reuse the event object
                        // after dispatch; returning true keeps later events of the gesture coming
                        // here.
                        _downEvent = MotionEvent.Obtain(e);
                        return true;
                    }
                    else if (e.ActionMasked == MotionEventActions.Up || e.ActionMasked == MotionEventActions.Cancel)
                    {
                        // Buffered moves mean the finger lifted before crossing the threshold: the
                        // down and moves are replayed to both the panel and the content, the
                        // release goes to the content here and then to the panel by the
                        // fall-through below.
                        if (_eventList.Count > 0)
                        {
                            Utilities.WriteLine("Base got event {0}", new object[] { _downEvent.ActionMasked.ToString() });
                            base.OnTouchEvent(_downEvent);
                            TopViewContent.OnTouchEvent(_downEvent);
                            foreach (var ev in _eventList)
                            {
                                base.OnTouchEvent(ev);
                                TopViewContent.OnTouchEvent(ev);
                                Utilities.WriteLine("Base got event {0}", new object[] { ev.ActionMasked.ToString() });
                            }
                            TopViewContent.OnTouchEvent(e);
                        }
                        else
                        {
                            // A finished scroll only goes to the content, and returning true keeps
                            // the panel from seeing the release.
                            if (_dragging == true)
                            {
                                TopViewContent.OnTouchEvent(e);
                                _dragging = false;
                                return true;
                            }
                            // A plain tap with no moves gives the buffered down to both, and the
                            // release reaches the panel through the fall-through.
                            if (_downEvent != null)
                            {
                                Utilities.WriteLine("Base got event {0}", new object[] { _downEvent.ActionMasked.ToString() });
                                TopViewContent.OnTouchEvent(_downEvent);
                                base.OnTouchEvent(_downEvent);
                            }
                        }
                        _dragging = false;
                    }
                    else if (e.ActionMasked == MotionEventActions.Move)
                    {
                        _yPos2 = e.GetY();
                        if (_downEvent != null && !_dragging)
                        {
                            // Distance is measured from the down position: with a down at y 100, a
                            // move to 105 is buffered, while a move to 112 differs by 12 and
                            // starts dragging.
                            if (System.Math.Abs(_yPos1 - _yPos2) > THRESHOLD_MOVE)
                            {
                                _dragging = true;

                                // The content receives the whole gesture from its start so its
                                // scroll begins where the finger went down.
                                TopViewContent.OnTouchEvent(_downEvent);
                                foreach (var ev in _eventList)
                                {
                                    TopViewContent.OnTouchEvent(ev);
                                }
                                var nev2 = MotionEvent.Obtain(e);
                                TopViewContent.OnTouchEvent(nev2);
                                _eventList.Clear();
                                Utilities.WriteLine("Yes, we are dragging1");
                                return true;
                            }
                            else {
                                var nev = MotionEvent.Obtain(e);
                                _eventList.Add(nev);
                                return true;
                            }


                        }
                        else if (_dragging)
                        {
                            Utilities.WriteLine("Yes, we are dragging2");
                            var nev = MotionEvent.Obtain(e);
                            TopViewContent.OnTouchEvent(nev);
                            return true;
                        }
                    }
                }
            }
            Utilities.WriteLine("Base got event {0}", new object[] { e.ActionMasked.ToString() });
            return base.OnTouchEvent(e);
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            if (GetPanelState() == PanelState.Anchored && TopViewContent != null)
            {
                var rect = new Android.Graphics.Rect();
                TopViewContent.GetGlobalVisibleRect(rect);
                if (rect.Contains((int)ev.RawX, (int)ev.RawY) && ev.ActionMasked == MotionEventActions.Down)
                {
                    // Claiming only the down event routes the rest of the gesture to this layout's
                    // OnTouchEvent instead of the children.
                    return true;
                }
            }
            return base.OnInterceptTouchEvent(ev);
        }

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            return base.DispatchTouchEvent(e);
        }
    }

}

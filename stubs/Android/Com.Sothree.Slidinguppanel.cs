// Stand-in for Com.Sothree.Slidinguppanel (the sliding-up panel layout: keeps its panel state and tells its handlers).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Com.Sothree.Slidinguppanel
{
	public class SlidingUpPanelLayout : ViewGroup
	{
		PanelState state = PanelState.Collapsed;
		public SlidingUpPanelLayout(Context context) : base(context) { }
		public SlidingUpPanelLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Unlike the library, which passes defStyle on to its base class, this stub drops it.
		/// </summary>
		public SlidingUpPanelLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs) { }
		protected SlidingUpPanelLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public float AnchorPoint { get; set; } = 1f;
		public PanelState GetPanelState() => state;
		public void SetPanelState(PanelState newState)
		{
			if (newState == null || newState == state) return;
			state = newState;
			var offset = newState == PanelState.Expanded ? 1f : newState == PanelState.Anchored ? AnchorPoint : 0f;
			PanelSlide?.Invoke(this, new PanelSlideEventArgs(offset));
			PanelStateChanged?.Invoke(this, new PanelStateChangedEventArgs(newState));
		}
		public event EventHandler<PanelSlideEventArgs> PanelSlide;
		public event EventHandler<PanelStateChangedEventArgs> PanelStateChanged;

		/// <summary>
		/// The library's state enum also has HIDDEN and DRAGGING; this stub has no such states.
		/// </summary>
		public sealed class PanelState : Java.Lang.Object
		{
			readonly string name;
			PanelState(string name) { this.name = name; }
			public static PanelState Expanded { get; } = new PanelState("EXPANDED");
			public static PanelState Collapsed { get; } = new PanelState("COLLAPSED");
			public static PanelState Anchored { get; } = new PanelState("ANCHORED");
			public override string ToString() => name;
		}
		public class PanelSlideEventArgs : EventArgs
		{
			internal PanelSlideEventArgs(float p1) { P1 = p1; }
			public float P1 { get; }
		}
		public class PanelStateChangedEventArgs : EventArgs
		{
			internal PanelStateChangedEventArgs(PanelState p2) { P2 = p2; }
			public PanelState P2 { get; }
		}
	}
}

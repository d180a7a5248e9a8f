// Stand-in for Android.Graphics.Drawables (drawables that keep their bounds, colour and state list; nothing is drawn).
using System.Collections.Generic;

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		public Rect Bounds { get; set; } = new Rect();
		public virtual int IntrinsicWidth => -1;
		public virtual int IntrinsicHeight => -1;
		internal Color? ColorFilter { get; private set; }
		public void SetBounds(int left, int top, int right, int bottom) => Bounds = new Rect(left, top, right, bottom);
		/// <summary>
		/// The blend mode is ignored and only the colour is kept.
		/// </summary>
		public void SetColorFilter(Color color, PorterDuff.Mode mode) { ColorFilter = color; }
		public void ClearColorFilter() { ColorFilter = null; }
		public void SetTint(int tintColor) { ColorFilter = new Color(tintColor); }
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; }
		internal Color Color { get; set; }
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public override int IntrinsicWidth => Bitmap?.Width ?? -1;
		public override int IntrinsicHeight => Bitmap?.Height ?? -1;
	}

	public class GradientDrawable : Drawable
	{
		/// <summary>
		/// The orientation is ignored.
		/// </summary>
		public GradientDrawable(Orientation orientation, int[] colors) { Colors = colors; }
		internal int[] Colors { get; }
		public enum Orientation { TopBottom = 0 }
	}

	public class StateListDrawable : Drawable
	{
		internal readonly List<(int[] states, Drawable drawable)> States = new List<(int[], Drawable)>();
		public void AddState(int[] stateSet, Drawable drawable) => States.Add((stateSet, drawable));
	}
}

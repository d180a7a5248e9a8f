// Stand-in for Android.Text.Style (span objects; they are kept on the text and draw nothing).
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.Text.Style
{
	public abstract class CharacterStyle : Java.Lang.Object
	{
		public abstract void UpdateDrawState(TextPaint tp);
	}
	public abstract class MetricAffectingSpan : CharacterStyle
	{
		public abstract void UpdateMeasureState(TextPaint p);
	}
	public abstract class ClickableSpan : CharacterStyle
	{
		public abstract void OnClick(View widget);
		/// <summary>
		/// This stub only underlines; Android's ClickableSpan also sets the link colour.
		/// </summary>
		public override void UpdateDrawState(TextPaint ds) { ds.UnderlineText = true; }
	}
	public class ImageSpan : CharacterStyle
	{
		public ImageSpan(Context context, int resourceId) { ResourceId = resourceId; }
		internal int ResourceId { get; }
		public override void UpdateDrawState(TextPaint tp) { }
	}
	public class StyleSpan : MetricAffectingSpan
	{
		public StyleSpan(TypefaceStyle style) { Style = style; }
		internal TypefaceStyle Style { get; }
		/// <summary>
		/// This is empty here, so text is never bold or italic; Android's StyleSpan applies the
		/// style.
		/// </summary>
		public override void UpdateDrawState(TextPaint tp) { }
		public override void UpdateMeasureState(TextPaint p) { }
	}
	public class TypefaceSpan : MetricAffectingSpan
	{
		public TypefaceSpan(string family) { Family = family; }
		public TypefaceSpan(Parcel src) { Family = src.ReadString(); }
		protected TypefaceSpan(IntPtr javaReference, JniHandleOwnership transfer) { }
		internal string Family { get; }
		public override void UpdateDrawState(TextPaint ds) { }
		public override void UpdateMeasureState(TextPaint paint) { }
	}
}

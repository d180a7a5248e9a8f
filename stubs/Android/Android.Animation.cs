// Stand-in for Android.Animation (property animators: they run at once and leave the property at its end value).
using Android.Runtime;

namespace Android.Animation
{
	public interface ITypeEvaluator : IJavaObject { }
	public class ArgbEvaluator : Java.Lang.Object, ITypeEvaluator { public ArgbEvaluator() { } }
	public enum ValueAnimatorRepeatMode { Restart = 1, Reverse = 2 }

	public class ValueAnimator : Java.Lang.Object
	{
		internal long Duration { get; set; } = 300;
		public int RepeatCount { get; set; }
		public ValueAnimatorRepeatMode RepeatMode { get; set; } = ValueAnimatorRepeatMode.Restart;
		internal ITypeEvaluator Evaluator { get; private set; }
		public void SetEvaluator(ITypeEvaluator value) => Evaluator = value;
	}

	public sealed class ObjectAnimator : ValueAnimator
	{
		Java.Lang.Object target;
		string property;
		int[] values;
		public static ObjectAnimator OfInt(Java.Lang.Object target, string propertyName, params int[] values) => new ObjectAnimator { target = target, property = propertyName, values = values };
		public ObjectAnimator SetDuration(long duration) { Duration = duration; return this; }
		// The property's setter (SetX) gets the value the animation ends on: the last one, or the first after an odd number of reverses.
		public void Start()
		{
			if (target == null || values.Length == 0) return;
			var end = RepeatMode == ValueAnimatorRepeatMode.Reverse && RepeatCount % 2 == 1 ? values[0] : values[values.Length - 1];
			var name = "Set" + char.ToUpperInvariant(property[0]) + property.Substring(1);
			var m = target.GetType().GetMethod(name, new[] { typeof(int) }) ?? target.GetType().GetMethod(name, new[] { typeof(Graphics.Color) });
			m?.Invoke(target, new object[] { m.GetParameters()[0].ParameterType == typeof(int) ? end : (object)new Graphics.Color(end) });
		}
	}
}

// Stand-in for Android.Views.Animations (animations are kept on the view, never played).
using Android.Content;

namespace Android.Views.Animations
{
	public abstract class Animation : Java.Lang.Object
	{
		internal bool Cancelled { get; private set; }
		public void Cancel() { Cancelled = true; }
	}

	public class AnimationUtils : Java.Lang.Object
	{
		public static Animation LoadAnimation(Context context, int id) => new ResourceAnimation(id);
		sealed class ResourceAnimation : Animation { public readonly int Id; public ResourceAnimation(int id) { Id = id; } }
	}
}

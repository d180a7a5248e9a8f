// Stand-in for Android.Text.Method (movement methods, kept on the text view).
using Android.Runtime;

namespace Android.Text.Method
{
	public interface IMovementMethod : IJavaObject { }
	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public LinkMovementMethod() { }
	}
}

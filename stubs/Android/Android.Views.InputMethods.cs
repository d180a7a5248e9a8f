// Stand-in for Android.Views.InputMethods (the soft keyboard, which this device does not show; requests are kept).
using System;
using Android.OS;
using Android.Runtime;

namespace Android.Views.InputMethods
{
	public class EditorInfo : Java.Lang.Object { }
	public interface IInputConnection : IJavaObject { }
	public enum ImeAction { Search = 3 }
	[Flags] public enum HideSoftInputFlags { None = 0 }
	[Flags] public enum ShowFlags { Implicit = 1 }
	[Flags] public enum ShowSoftInputFlags { Forced = 2 }

	public sealed class InputMethodManager : Java.Lang.Object
	{
		internal bool IsKeyboardShown { get; private set; }
		/// <summary>
		/// Here any view counts and the result is always true, while Android gives false when the
		/// view is not the active input target.
		/// </summary>
		public bool ShowSoftInput(View view, ShowFlags flags) { IsKeyboardShown = true; return true; }
		public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { var was = IsKeyboardShown; IsKeyboardShown = false; return was; }
		public void ToggleSoftInputFromWindow(IBinder windowToken, ShowSoftInputFlags showFlags, HideSoftInputFlags hideFlags) { IsKeyboardShown = !IsKeyboardShown; }
	}
}

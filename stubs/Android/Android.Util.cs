// Stand-in for Android.Util (Log, DisplayMetrics, attribute sets, Android's exception bases).
using System;
using Android.Runtime;

namespace Android.Util
{
	public sealed class Log : Java.Lang.Object
	{
		/// <summary>
		/// This stub writes to standard error and returns 0; Android writes to logcat and returns
		/// the bytes written.
		/// </summary>
		public static int Debug(string tag, string msg) { Console.Error.WriteLine("D/" + tag + ": " + msg); return 0; }
		public static void WriteLine(string msg) => Console.Error.WriteLine(msg);
	}
	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; } = 1f;
		internal int WidthPixels { get; set; } = 1080;
		internal int HeightPixels { get; set; } = 1920;
	}
	public interface IAttributeSet : IJavaObject { }
	public enum ComplexUnitType { Sp = 2 }
	public class AndroidException : Java.Lang.Exception
	{
		public AndroidException() { }
		public AndroidException(string message) : base(message) { }
	}
	public class AndroidRuntimeException : Java.Lang.RuntimeException
	{
		public AndroidRuntimeException() { }
		public AndroidRuntimeException(string message) : base(message) { }
	}
}

// Stand-in for Android.Runtime (Xamarin's Java interop runtime types).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable { IntPtr Handle { get; } }
	public enum JniHandleOwnership { DoNotTransfer = 0 }
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class GeneratedEnumAttribute : Attribute { }
	public class RaiseThrowableEventArgs : EventArgs
	{
		internal RaiseThrowableEventArgs(Exception exception) { Exception = exception; }
		public Exception Exception { get; }
		/// <summary>
		/// Handled is internal in this stub; in Xamarin.Android it is public, and a handler sets it
		/// to mark the exception as dealt with.
		/// </summary>
		internal bool Handled { get; set; }
	}
	public static class AndroidEnvironment
	{
		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;
		// Raised by the device when an exception escapes app code on the UI thread; true when a handler took it.
		internal static bool RaiseThrowable(Exception e)
		{
			var args = new RaiseThrowableEventArgs(e);
			UnhandledExceptionRaiser?.Invoke(null, args);
			return args.Handled;
		}
	}
	public class JavaList<T> : Java.Lang.Object, IList<T>
	{
		readonly List<T> items = new List<T>();
		public T this[int index] { get => items[index]; set => items[index] = value; }
		public int Count => items.Count;
		public bool IsReadOnly => false;
		public void Add(T item) => items.Add(item);
		public void Clear() => items.Clear();
		public bool Contains(T item) => items.Contains(item);
		public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
		public int IndexOf(T item) => items.IndexOf(item);
		public void Insert(int index, T item) => items.Insert(index, item);
		public bool Remove(T item) => items.Remove(item);
		public void RemoveAt(int index) => items.RemoveAt(index);
	}
}

// Stand-in for Java.Lang (java.lang as bound by Xamarin: the Java object root, boxes, exceptions, Class, Runtime).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
	public class Object : IJavaObject
	{
		static long lastHandle;
		/// <summary>
		/// Handle is a per-process counter, not a JNI reference; the JNI constructor below ignores
		/// its handle, and Dispose only zeroes the number, where Xamarin releases the Java peer.
		/// </summary>
		IntPtr handle = (IntPtr)Interlocked.Increment(ref lastHandle);
		public Object() { }
		public Object(IntPtr javaReference, JniHandleOwnership transfer) { }
		public IntPtr Handle => handle;
		public Class Class => Class.FromType(GetType());
		public void Dispose() { Dispose(true); handle = IntPtr.Zero; GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
		public static implicit operator Object(string value) => value == null ? null : new String(value);
		public static implicit operator Object(int value) => new Integer(value);
		public static implicit operator Object(Object[] value) => value == null ? null : new Boxed(value);
		public static explicit operator int(Object value) => value is Integer i ? i.IntValue() : Convert.ToInt32(((Boxed)value).Value);
		internal sealed class Boxed : Object
		{
			public readonly object Value;
			public Boxed(object value) { Value = value; }
			public override string ToString() => Value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : Value.ToString();
			public override bool Equals(object o) => o is Boxed b && Equals(b.Value, Value);
			public override int GetHashCode() => Value.GetHashCode();
		}
	}

	public interface ICharSequence : IEnumerable<char>, IJavaObject
	{
		int Length();
		string ToString();
	}
	public interface IRunnable : IJavaObject { void Run(); }

	public sealed class String : Object, ICharSequence
	{
		readonly string value;
		public String() : this("") { }
		internal String(string value) { this.value = value ?? ""; }
		public int Length() => value.Length;
		public override string ToString() => value;
		public override bool Equals(object o) => o is String s && s.value == value;
		public override int GetHashCode() => value.GetHashCode();
		public IEnumerator<char> GetEnumerator() => value.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => value.GetEnumerator();
	}

	public sealed class Integer : Object
	{
		readonly int value;
		public Integer(int value) { this.value = value; }
		public int IntValue() => value;
		public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		public override bool Equals(object o) => o is Integer i && i.value == value;
		public override int GetHashCode() => value;
	}

	public sealed class Runnable : Object, IRunnable
	{
		readonly Action handler;
		public Runnable(Action handler) { this.handler = handler; }
		public void Run() => handler();
	}

	public static class JavaSystem
	{
		public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
	}

	public class Runtime : Object
	{
		static readonly Runtime runtime = new Runtime();
		public static Runtime GetRuntime() => runtime;
		/// <summary>
		/// These figures come from the .NET garbage collector's own reports, not from a Java heap,
		/// so they need not match what Java's Runtime gives.
		/// </summary>
		public long MaxMemory() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
		public long TotalMemory() => GC.GetGCMemoryInfo().HeapSizeBytes;
		public long FreeMemory() => TotalMemory() - GC.GetTotalMemory(false);
	}

	public class ClassLoader : Object { }

	/// <summary>
	/// A fresh Class is made on every call and Equals is not overridden, so two Class objects for
	/// one type compare unequal, unlike Java, where each class has one Class object.
	/// </summary>
	public sealed class Class : Object
	{
		readonly Type type;
		Class(Type type) { this.type = type; }
		public static Class FromType(Type type) => new Class(type);
		public static Class ForName(string className)
		{
			// The lookup ignores case and takes .NET type names from loaded assemblies, where
			// Java's forName is case-sensitive on Java class names.
			var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className, false, true)).FirstOrDefault(x => x != null);
			if (t == null) throw new ClassNotFoundException(className);
			return new Class(t);
		}
		public Reflect.Field GetDeclaredField(string name)
		{
			var f = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
			if (f == null) throw new NoSuchFieldException(name);
			return new Reflect.Field(f);
		}
		public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
		{
			var m = type.GetMethod(name, parameterTypes.Select(p => p.type == typeof(String) ? typeof(string) : p.type).ToArray());
			if (m == null) throw new NoSuchMethodException(name);
			return new Reflect.Method(m);
		}
	}

	public class Throwable : System.Exception, IJavaObject
	{
		static long lastHandle;
		IntPtr handle = (IntPtr)Interlocked.Increment(ref lastHandle);
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception cause) : base(message, cause) { }
		public IntPtr Handle => handle;
		public void Dispose() { handle = IntPtr.Zero; }
	}
	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception cause) : base(message, cause) { }
	}
	public class Error : Throwable { public Error() { } public Error(string message) : base(message) { } }
	public class OutOfMemoryError : Error { public OutOfMemoryError() { } }
	public class RuntimeException : Exception { public RuntimeException() { } public RuntimeException(string message) : base(message) { } }
	public class UnsupportedOperationException : RuntimeException { public UnsupportedOperationException(string message) : base(message) { } }
	public class IllegalStateException : RuntimeException { public IllegalStateException(string message) : base(message) { } }
	public class IllegalArgumentException : RuntimeException { public IllegalArgumentException() { } public IllegalArgumentException(string message) : base(message) { } }
	public class ClassNotFoundException : Exception { public ClassNotFoundException(string message) : base(message) { } }
	public class NoSuchFieldException : Exception { public NoSuchFieldException(string message) : base(message) { } }
	public class NoSuchMethodException : Exception { public NoSuchMethodException(string message) : base(message) { } }
	public class IllegalAccessException : Exception { public IllegalAccessException(string message) : base(message) { } }
}

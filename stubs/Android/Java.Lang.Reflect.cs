// Stand-in for Java.Lang.Reflect (java.lang.reflect fields and methods, over .NET reflection).
using System.Linq;

namespace Java.Lang.Reflect
{
	public sealed class Field : Object
	{
		readonly System.Reflection.FieldInfo field;
		internal Field(System.Reflection.FieldInfo field) { this.field = field; }
		/// <summary>
		/// Only stored: Set writes private fields without it, where Java throws
		/// IllegalAccessException.
		/// </summary>
		public bool Accessible { get; set; }
		public void Set(Object obj, Object value) => field.SetValue(obj, value);
	}
	public sealed class Method : Object
	{
		readonly System.Reflection.MethodInfo method;
		internal Method(System.Reflection.MethodInfo method) { this.method = method; }
		public Object Invoke(Object receiver, params Object[] args)
		{
			try
			{
				var ps = method.GetParameters();
				var r = method.Invoke(receiver, args.Select((a, i) => ps[i].ParameterType == typeof(string) ? a?.ToString() : (object)a).ToArray());
				return r is string s ? (Object)s : r as Object;
			}
			catch (System.Reflection.TargetInvocationException e) { throw new InvocationTargetException(e.InnerException); }
		}
	}
	public class InvocationTargetException : Exception { public InvocationTargetException(System.Exception cause) : base(cause?.Message, cause) { } }
}

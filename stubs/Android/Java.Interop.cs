// Stand-in for Java.Interop (the attributes that export methods and fields to Java).
using System;

namespace Java.Interop
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute() { }
	}
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExportFieldAttribute : Attribute
	{
		public ExportFieldAttribute(string name) { Name = name; }
		internal string Name { get; }
	}
}

// Stand-in for Java.IO (java.io File and streams, over System.IO).
using System;
using System.IO;
using System.Linq;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		readonly string path;
		public File(string pathname) { path = pathname; }
		public File(File parent, string child) { path = System.IO.Path.Combine(parent.path, child); }
		public static string Separator { get; } = "/";
		internal string Path => path;
		/// <summary>
		/// GetFullPath also folds away "." and ".." segments, which java.io.File's getAbsolutePath
		/// leaves in place.
		/// </summary>
		public string AbsolutePath => System.IO.Path.GetFullPath(path);
		public string Name => System.IO.Path.GetFileName(path.TrimEnd('/'));
		public bool IsFile => System.IO.File.Exists(path);
		internal bool IsDirectory => Directory.Exists(path);
		public bool Exists() => IsFile || IsDirectory;
		public bool Delete()
		{
			if (IsFile) { System.IO.File.Delete(path); return true; }
			if (IsDirectory && !Directory.EnumerateFileSystemEntries(path).Any()) { Directory.Delete(path); return true; }
			return false;
		}
		public bool Mkdirs()
		{
			if (Exists()) return false;
			Directory.CreateDirectory(path);
			return true;
		}
		public bool CreateNewFile()
		{
			if (Exists()) return false;
			// A missing parent folder makes System.IO throw DirectoryNotFoundException here, where
			// Java's createNewFile throws java.io.IOException.
			System.IO.File.Create(path).Dispose();
			return true;
		}
		public long Length() => IsFile ? new FileInfo(path).Length : 0;
		public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() : 0;
		public File[] ListFiles() => IsDirectory ? Directory.EnumerateFileSystemEntries(path).OrderBy(x => x, StringComparer.Ordinal).Select(x => new File(x)).ToArray() : null;
		public override string ToString() => path;
	}

	public class InputStream : Java.Lang.Object
	{
		private protected Stream stream;
		private protected InputStream(Stream stream) { this.stream = stream; }
		public int Read(byte[] buffer) => Read(buffer, 0, buffer.Length);
		int Read(byte[] buffer, int offset, int length) { var n = stream.Read(buffer, offset, length); return n == 0 && length > 0 ? -1 : n; }
		public virtual void Close() => stream.Dispose();
		protected override void Dispose(bool disposing) { if (disposing) stream.Dispose(); }
	}

	public class FileInputStream : InputStream
	{
		public FileInputStream(File file) : base(Open(file)) { }
		static Stream Open(File file) => file.IsFile ? System.IO.File.OpenRead(file.Path) : throw new FileNotFoundException(file.Path);
	}

	public class OutputStream : Java.Lang.Object
	{
		private protected Stream stream;
		private protected OutputStream(Stream stream) { this.stream = stream; }
		public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
		public void Write(byte[] buffer, int offset, int length) { if (length > 0) stream.Write(buffer, offset, length); }
		public void Flush() => stream.Flush();
		public virtual void Close() => stream.Dispose();
		protected override void Dispose(bool disposing) { if (disposing) stream.Dispose(); }
	}

	public class FileOutputStream : OutputStream
	{
		public FileOutputStream(File file) : base(Open(file)) { }
		static Stream Open(File file) { try { return System.IO.File.Create(file.Path); } catch (DirectoryNotFoundException) { throw new FileNotFoundException(file.Path); } }
	}

	public class BufferedOutputStream : OutputStream
	{
		public BufferedOutputStream(Stream output) : base(new BufferedStream(output)) { }
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}
	public class FileNotFoundException : IOException { public FileNotFoundException(string message) : base(message) { } }
	public class UnsupportedEncodingException : IOException { internal UnsupportedEncodingException(string message) : base(message) { } }
}

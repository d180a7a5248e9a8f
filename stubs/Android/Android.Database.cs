// Stand-in for Android.Database (cursors over the rows the device's content resolver returns).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;

namespace Android.Database
{
	public interface ICursor : IJavaObject
	{
		bool IsClosed { get; }
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		int GetColumnIndexOrThrow(string columnName);
		string GetString(int columnIndex);
		void Close();
	}

	// Rows of named string columns. A file or content URI naming a file of the device gives one row (_id, _data);
	// anything else (contacts, e-mail addresses: none are stored on this device) gives no row.
	sealed class Cursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<string[]> rows;
		int position = -1;
		Cursor(string[] columns, List<string[]> rows) { this.columns = columns; this.rows = rows; }
		internal static Cursor For(Net.Uri uri, string[] projection)
		{
			var path = uri?.Path;
			var rows = new List<string[]>();
			if (path != null && System.IO.File.Exists(path)) rows.Add(new[] { uri.LastPathSegment, path });
			return new Cursor(new[] { "_id", "_data" }, rows);
		}
		public bool IsClosed { get; private set; }
		public bool MoveToFirst() { position = 0; return rows.Count > 0; }
		public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
		public int GetColumnIndexOrThrow(string columnName) { var i = GetColumnIndex(columnName); return i >= 0 ? i : throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist"); }
		public string GetString(int columnIndex) => rows[position][columnIndex];
		public void Close() { IsClosed = true; }
		protected override void Dispose(bool disposing) => Close();
	}
}

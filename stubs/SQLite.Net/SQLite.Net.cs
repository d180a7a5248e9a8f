// Stand-in for SQLite.Net-PCL (connection, command, exception, platform, attributes), handed on to sqlite-net-pcl.
using System;

namespace SQLite.Net.Interop
{
	public interface ISQLitePlatform { }

	public enum Result { OK = 0, Error = 1, Busy = 5, Locked = 6, Constraint = 19 }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
	public class SQLitePlatformAndroidN : SQLite.Net.Interop.ISQLitePlatform { }
}

namespace SQLite.Net.Attributes
{
	public class IndexedAttribute : SQLite.IndexedAttribute { }

	public class IgnoreAttribute : SQLite.IgnoreAttribute { }

	public class UniqueAttribute : SQLite.UniqueAttribute { }
}

namespace SQLite.Net
{
	public interface ITraceListener
	{
		void Receive(string message);
	}

	public class SQLiteException : Exception
	{
		public Interop.Result Result { get; }

		public SQLiteException(Interop.Result result, string message, Exception inner) : base(message, inner)
		{
			Result = result;
		}
	}

	public class SQLiteCommand
	{
		readonly SQLite.SQLiteCommand _command;

		internal SQLiteCommand(SQLite.SQLiteCommand command)
		{
			_command = command;
		}

		public T ExecuteScalar<T>() => _command.ExecuteScalar<T>();
	}

	public class SQLiteConnection : SQLite.SQLiteConnection
	{
		/// <summary>
		/// The platform argument is ignored here; in SQLite.Net-PCL it supplies the native SQLite
		/// binding the connection calls.
		/// </summary>
		public SQLiteConnection(Interop.ISQLitePlatform platform, string databasePath, bool storeDateTimeAsTicks = true)
			: base(databasePath, storeDateTimeAsTicks)
		{
		}

		public new SQLiteCommand CreateCommand(string cmdText, params object[] args) => new SQLiteCommand(base.CreateCommand(cmdText, args));

		/// <summary>
		/// Only Insert maps errors to this SQLiteException; other calls throw sqlite-net-pcl's own
		/// exception type.
		/// </summary>
		public new int Insert(object obj)
		{
			try
			{
				return base.Insert(obj);
			}
			catch (SQLite.SQLiteException e)
			{
				throw new SQLiteException((Interop.Result)(int)e.Result, e.Message, e);
			}
		}
	}
}

using System;
using System.Data;
using System.IO;
using System.Threading;

namespace ValbeTro
{
    public partial class SQLiteQueue<T>
    {
        /// <summary>
        /// Opens the queue's database file, creating the tables when the file is new, and prepares
        /// the commands. Does nothing while the queue is open.
        /// </summary>
        protected void Open()
        {
            Monitor.Enter(_syncRoot);

            try
            {
                if (null == _connection)
                {
                    bool exists = File.Exists(_fullpath);

                    _connection = new SQLiteConnection(string.Format("Data Source = {0}; "
                        + "Default Timeout = 60; "
                        + "Synchronous = Full; "
                        + "Journal Mode = Delete;",
                        _fullpath));
                    _connection.Open();

                    // Create drops the tables, so it runs only for a new file.
                    if (!exists)
                    {
                        Create();
                    }

                    _q = _connection.CreateCommand();
                    _q.CommandText = "INSERT INTO [Queue] ([Object]) VALUES (@Object)";
                    _q.Parameters.Add(new SQLiteParameter("@Object", DbType.Binary));

                    // The head of the queue is the oldest row.
                    _peek = _connection.CreateCommand();
                    _peek.CommandText = "SELECT [ID], [Object] FROM [Queue] ORDER BY [ID] LIMIT 1";

                    _dq = _connection.CreateCommand();
                    _dq.CommandText = "DELETE FROM [Queue] WHERE [ID] = @ID";
                    _dq.Parameters.Add(new SQLiteParameter("@ID", DbType.Int64));

                    _count = _connection.CreateCommand();
                    _count.CommandText = "SELECT [Count] FROM [Totals] WHERE [ID] = 1";

                    _clear = _connection.CreateCommand();
                    _clear.CommandText = "DELETE FROM [Queue]";
                }
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }
        }

        /// <summary>
        /// Releases the commands and closes the database file; the items stay in it. The next use
        /// opens it again.
        /// </summary>
        protected void Close()
        {
            Monitor.Enter(_syncRoot);

            try
            {
                object o = _q;
                DisposeOf(ref o);
                _q = null;

                o = _peek;
                DisposeOf(ref o);
                _peek = null;

                o = _dq;
                DisposeOf(ref o);
                _dq = null;

                o = _count;
                DisposeOf(ref o);
                _count = null;

                o = _clear;
                DisposeOf(ref o);
                _clear = null;

                if (null != _connection)
                {
                    _connection.Close();
                }
                o = _connection;
                DisposeOf(ref o);
                _connection = null;
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }
        }

        /// <summary>
        /// Disposes the object the reference holds, if it is disposable, and clears the reference.
        /// </summary>
        protected static void DisposeOf(ref object o)
        {
            IDisposable disposable = o as IDisposable;
            o = null;

            if (null != disposable)
            {
                disposable.Dispose();
            }
        }
    }
}

/*
 * Keeps a first-in, first-out queue of objects in a SQLite database file, so items persist beyond
 * the process. Add serializes each item with BinaryFormatter and inserts the bytes as a row. Peek
 * reads the head row, stores its ID in _ID and deserializes it. Dequeue runs Peek and then deletes
 * that ID, all within one locked span. Every command runs while holding _syncRoot, after a call to
 * Open; Clear, Dispose and a Peek on an empty queue call Close. Search, removal of arbitrary
 * items, copying and enumeration all throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Data.SQLite;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Threading;

namespace ValbeTro
{
    public partial class SQLiteQueue<T> : ICollection<T>, IDisposable
    {
        protected object _syncRoot;

        protected string _fullpath;

        protected SQLiteConnection _connection;

        protected SQLiteCommand _q;

        protected SQLiteCommand _peek;

        protected SQLiteCommand _dq;

        protected SQLiteCommand _count;

        protected SQLiteCommand _clear;

        /// <summary>
        /// Row ID of the head row last read by Peek, or -1 before any read. Dequeue deletes the row
        /// with this ID, so a Peek must set it within the same lock.
        /// </summary>
        protected long _ID;

        public virtual int Count
        {
            get
            {
                Monitor.Enter(_syncRoot);

                try
                {
                    // Opened under the lock, so a Peek that finds the queue empty cannot close it
                    // in between.
                    Open();

                    object v;

                    v = _count.ExecuteScalar();

                    // A null result and a database NULL both fall through to return 0.
                    if (null != v && typeof(DBNull) != v.GetType())
                    {
                        return Convert.ToInt32(v);
                    }

                }
                finally
                {
                    Monitor.Exit(_syncRoot);
                }

                return 0;
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        protected void Create()
        {
            SQLiteCommand c = null;

            try
            {
                c = _connection.CreateCommand();

                // The whole script runs as one transaction and first drops any existing tables, so
                // it erases stored items. Totals holds a single row with ID 1, and the two
                // triggers move its Count by one on each insert and delete: three inserts and one
                // delete leave it at 2.
                c.CommandText =
@"BEGIN TRANSACTION; "
+ "DROP TABLE IF EXISTS [Queue]; "
+ "CREATE TABLE [Queue] ([ID] INTEGER PRIMARY KEY AUTOINCREMENT, [Object] BLOB NOT NULL);"
+ "DROP TABLE IF EXISTS [Totals]; "
+ "CREATE TABLE [Totals] ([ID] INTEGER PRIMARY KEY, [Count] bigint NOT NULL DEFAULT(0));"
+ "INSERT OR IGNORE INTO [Totals] ([ID]) VALUES (1); "
+ "CREATE TRIGGER [Queue-INS] AFTER INSERT ON [Queue] BEGIN "
+ "UPDATE [Totals] SET [Count] = [Count] + 1 WHERE [Totals].[ID] = 1;"
+ "END; "
+ "CREATE TRIGGER [Queue-DEL] AFTER DELETE ON [Queue] BEGIN "
+ "UPDATE [Totals] SET [Count] = [Count] - 1 WHERE [Totals].[ID] = 1;"
+ "END; "
+ "COMMIT TRANSACTION; ";
                c.ExecuteNonQuery();

            }
            finally
            {
                if (null != c)
                {
                    c.Dispose();
                }
            }
        }

        public SQLiteQueue(string fullpath)
        {
            _fullpath = fullpath;

            _connection = null;
            _q = null;
            _peek = null;
            _dq = null;
            _count = null;
            _clear = null;

            // -1 marks that no head row has been read yet.
            _ID = -1;

            _syncRoot = new Object();
        }

        public virtual void Add(T item)
        {
            BinaryFormatter b;
            MemoryStream m;

            b = new BinaryFormatter();
            m = new MemoryStream();
            // Serialization happens before the lock is taken, so a slow serialize does not block
            // other callers.
            b.Serialize(m, item);

            Monitor.Enter(_syncRoot);

            try
            {
                Open();
                _q.Parameters["@Object"].Value = m.GetBuffer();
                _q.ExecuteNonQuery();
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }
        }

        public virtual void Clear()
        {
            Monitor.Enter(_syncRoot);

            try
            {
                Open();
                _clear.ExecuteNonQuery();
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }

            // Runs after the lock is released. The next operation calls Open before it uses any
            // command.
            Close();
        }

        public virtual bool Contains(T s)
        {
            throw new NotSupportedException();
        }

        public virtual void CopyTo(T[] s, int t)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// DispId -4 is the COM enumerator slot. It forwards to the generic GetEnumerator, which
        /// throws NotSupportedException, so enumeration fails by every route.
        /// </summary>
        [System.Runtime.InteropServices.DispId(-4)]
        public virtual IEnumerator GetEnumerator2()
        {
            return ((System.Collections.Generic.IEnumerable<T>)this).GetEnumerator();
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator2();
        }

        public virtual System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public virtual bool Remove(T s)
        {
            throw new NotSupportedException();
        }

        public virtual T Dequeue()
        {
            T v;

            // Peek throws on an empty queue, so the delete below only runs after Peek has just set
            // _ID to the head row. The lock spans both, so no other caller takes the same row.
            Monitor.Enter(_syncRoot);

            try
            {
                v = Peek();

                _dq.Parameters["@ID"].Value = _ID;
                _dq.ExecuteNonQuery();
            }
            finally
            {
                Monitor.Exit(_syncRoot);
            }

            return v;
        }

        public virtual void Enqueue(T item)
        {
            Add(item);
        }

        public virtual T Peek()
        {
            IDataReader r;
            byte[] b;
            int L;
            T v;

            try
            {
                r = null;

                // Monitor is reentrant, so this nested Enter succeeds when Dequeue already holds
                // the lock.
                Monitor.Enter(_syncRoot);

                try
                {
                    Open();
                    r = _peek.ExecuteReader(CommandBehavior.SingleRow);

                    if (r.Read())
                    {
                        _ID = r.GetInt64(0);

                        // GetBytes with a null buffer returns the blob length. For a 120-byte
                        // blob, L is 120, the array is sized to match, and the second call copies
                        // all 120 bytes.
                        L = (int)r.GetBytes(1, 0, null, 0, 0);
                        b = new byte[L];

                        r.GetBytes(1, 0, b, 0, L);

                        BinaryFormatter f;
                        MemoryStream s;
                        f = new BinaryFormatter();
                        s = new MemoryStream(b);

                        v = (T)f.Deserialize(s);
                    }
                    else
                    {
                        // An empty queue throws here. The outer catch closes the connection and
                        // rethrows.
                        throw new InvalidOperationException();
                    }
                }
                finally
                {
                    if (null != r)
                    {
                        r.Close();
                    }

                    // r is declared as IDataReader, so it is copied into an object variable to
                    // pass by ref to DisposeOf.
                    object o = r;
                    DisposeOf(ref o);

                    Monitor.Exit(_syncRoot);
                }
            }
            catch (InvalidOperationException)
            {
                // Any InvalidOperationException from the block, not only the empty-queue one,
                // closes the connection before it is rethrown. The inner finally has already
                // released the lock by this point.
                Close();
                throw;
            }

            return v;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only a call with true closes the connection; a call with false does nothing.
                Close();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

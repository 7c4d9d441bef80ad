using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;
using MIVIRIO;

namespace ValbeTro
{
    [System.Reflection.DefaultMember("Item")]
    public abstract partial class DBFile : List<SQLiteCommand>, IDisposable
    {
        protected object syncRoot;

        protected string _path;

        protected string _file;

        protected bool _disposed;

        protected SQLiteConnection _connection;

        protected string _connectionString;

        protected SQLiteTransaction _transaction;

        protected SQLiteCommand _commandIdentity;
        /// <summary>
        /// Open calls this when the database file is missing; on the first Open this happens before
        /// _connection is created.
        /// </summary>
        protected abstract void Create();

        /// <summary>
        /// Initialize the database and control properties
        /// </summary>
        /// <param name="fileName">
        /// The name of the database file doesn't 
        /// include the path to it, hence it defaults to the executing user's 
        /// application data directory.
        /// </param>

        protected void Init(string fileName)
        {
            string file = fileName;
            if (string.IsNullOrEmpty(file))
            {
                file = "DBFile.db3";
            }
            _file = file;

            _path = VolumeInfo.PathAsDriveLetter(MIVIRIO.SpecialFolderPath.CreateAppDataPath());

            _connection = null;
            syncRoot = new object();
        }

        ~DBFile()
        {
            ReleaseResources();
        }

        /// <summary>
        /// The complete ConnectionString property that MSFT defines as the "data provider 
        /// specific connection string" built from
        /// the path and filename.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Built once and cached, so later changes to _path or _file are not reflected. The
                // file name is appended with no separator, so _path must already end with one.
                if (string.IsNullOrEmpty(_connectionString))
                {
                    _connectionString = string.Format("Data Source = {0}{1}; "
                        + "Default Timeout = 60; "
                        + "Synchronous = Full; "
                        + "Journal Mode = Delete; "
                        + "UseUTF16Encoding = True;",
                        _path, _file);
                }

                return _connectionString;
            }
        }

        /// <summary>
        /// Incapsulates the control of the Transaction property. If 
        /// a transaction isn't active and the caller attempts to access
        /// the property anyway, we guard against it and start 
        /// one on their behalf (otherwise they end up with an "object reference is NULL" 
        /// exception).
        /// </summary>
        protected SQLiteTransaction Transaction
        {
            get
            {
                // Reading the property starts a transaction on demand, so it is never null after a
                // successful get.
                if (null == _transaction)
                {
                    BeginTransaction();
                }

                return _transaction;
            }
        }

        /// <summary>
        /// Prepares data structures for database access. Must be called prior to any 
        /// database activity.
        /// </summary>
        /// <param name="readOnly">
        /// True to open in read-only mode.
        /// </param>
        public virtual void Open([MarshalAs(UnmanagedType.U1)] bool readOnly)
        {
            // Init must run first, since it creates syncRoot and Monitor.Enter throws
            // ArgumentNullException on a null lock object.
            Monitor.Enter(syncRoot);
            try
            {
                string file = string.Format("{0}{1}", _path, _file);
                if (!File.Exists(file))
                {
                    // If Create throws, the partly built file is deleted so the next Open sees no
                    // file and runs Create again instead of opening an incomplete database.
                    try
                    {
                        Create();
                    }
                    catch (System.Exception)
                    {
                        File.Delete(file);
                        throw;
                    }
                }

                // The connection is built only once, so readOnly takes effect only on the first
                // Open; later calls reuse that connection whatever they pass.
                if (null == _connection)
                {
                    string option;

                    if (readOnly)
                    {
                        option = "Read Only=True;";
                    }
                    else
                    {
                        option = string.Empty;
                    }

                    // The cached string ends with ';', so the read-only keyword is appended as a
                    // separate setting.
                    _connection = new SQLiteConnection(string.Format("{0}{1}", ConnectionString, option));
                }

                if (null != _connection)
                {
                    ConnectionState state = _connection.State;
                    // ConnectionState is a flags enum (Closed 0, Open 1, Connecting 2, Executing
                    // 4, Fetching 8, Broken 16). Open and Connecting skip reopening, while Closed
                    // and every value above Connecting reach Open().
                    if (state == ConnectionState.Closed 
                        || state > ConnectionState.Connecting)
                    {
                        _connection.Open();

                        // SQLite keeps foreign_keys per connection and starts with it off, so it
                        // is set again after every open; otherwise foreign key constraints are not
                        // enforced.
                        SQLiteCommand cmd = _connection.CreateCommand();
                        cmd.CommandText = "PRAGMA foreign_keys = ON;";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
        }

        /// <overloads>
        /// Open the SQLite connection to the database file based on the ConnectionString value.
        /// </overloads>
        /// <summary>
        /// Overloaded version of Open().
        /// Open the SQLite connection to the database file based on the ConnectionString value.
        /// </summary>
        /// <remarks>
        /// A DB file will be created if one doesn't already exist.
        /// </remarks>
        public virtual void Open()
        {
            Open(false/*read-write*/);
        }

        /// <summary>
        /// Close the connection to the database file.
        /// </summary>
        public void Close()
        {
            if (null != _connection)
            {
                // Pending work is committed, not rolled back, when closing.
                CommitTransaction();

                // _connection is cleared only when it was Open; in any other state the same object
                // is kept and reused by Open.
                if (_connection.State == ConnectionState.Open)
                {
                    // The empty transaction started by the commit is released with the connection.
                    if (null != _transaction)
                    {
                        object transaction = _transaction;
                        DisposeOf(ref transaction);
                        _transaction = null;
                    }

                    _connection.Close();
                    _connection = null;
                }
            }
        }

        /// <summary>
        /// Starts a database transaction to effect an isolation level scope that each staged action is unaware of until committed. 
        /// </summary>
        public virtual void BeginTransaction()
        {
            if (null == _transaction)
            {
                // Requires an opened connection; before Open, _connection is null and this throws
                // NullReferenceException.
                _transaction = _connection.BeginTransaction();

                // Only commands already in this list are bound; commands added later stay unbound
                // until the next BeginTransaction.
                foreach (SQLiteCommand sqlcmd in this)
                {
                    sqlcmd.Transaction = _transaction;
                }
            }
        }

        /// <summary>
        /// Saves a database transaction to the ACID compliant file. 
        /// </summary>
        public virtual void CommitTransaction()
        {
            if (null != _transaction)
            {
                _transaction.Commit();

                // A ref argument must match the parameter type exactly, so the transaction is
                // copied into an object local before DisposeOf.
                object transaction = _transaction;
                DisposeOf(ref transaction);
                _transaction = null;

                // A new transaction starts right after commit, so commands in the list are always
                // bound to a live transaction.
                BeginTransaction();
            }
        }

        /// <summary>
        /// Abandons a database transaction. Nothing is saved to the ACID compliant file. 
        /// </summary>
        public virtual void RollbackTransaction()
        {
            if (null != _transaction)
            {
                _transaction.Rollback();

                object transaction = _transaction;
                DisposeOf(ref transaction);
                _transaction = null;

                // As with commit, a fresh transaction follows the rollback.
                BeginTransaction();
            }
        }

        /// <summary>
        /// Gets the text of a SQL script embedded as a resource in the given module.
        /// </summary>
        /// <param name="hModule">
        /// A module handle from which one resource is to be loaded.
        /// </param>
        /// <param name="nResID">
        /// Identifies the resource to load. If this parameter specifies a resource type plus identifier pair, 
        /// it must be an integer cast (cast to LPTSTR) value created by the MAKEINTRESOURCE macro. 
        /// </param>
        protected string GetCommandText(IntPtr hModule, ushort nResID)
        {
            return GetCommandText(hModule, nResID, "SCRIPT");
        }

        protected string GetCommandText(ushort nResID)
        {
            // Uses the module of the runtime type, so a derived class in another assembly loads
            // scripts from its own module.
            IntPtr hModule = Marshal.GetHINSTANCE(GetType().Module);
            return GetCommandText(hModule, nResID);
        }

        protected SQLiteCommand CreateCommand(IntPtr hModule, ushort nResID, string type)
        {
            return CreateCommand(GetCommandText(hModule, nResID, type));
        }

        protected SQLiteCommand CreateCommand(IntPtr hModule, ushort nResID)
        {
            return CreateCommand(hModule, nResID, "SCRIPT");
        }

        protected SQLiteCommand CreateCommand(ushort nResID)
        {
            IntPtr hModule = Marshal.GetHINSTANCE(GetType().Module);
            return CreateCommand(hModule, nResID);
        }

        /// <summary>
        /// Creates an embedded command using the supplied text.
        /// </summary>
        /// <param name="text">
        /// The Transact-SQL string that creates, selects, inserts, deletes, or updates data.
        /// </param>
        protected SQLiteCommand CreateCommand(string text)
        {
            // The command is not added to this list or bound to the current transaction; add it
            // before BeginTransaction if it must take part.
            SQLiteCommand sqlcmd = _connection.CreateCommand();
            sqlcmd.CommandText = text;

            return sqlcmd;
        }

        /// <summary>
        /// This creates and prepares, but does not execute, the command used to read the 
        /// rowid of the last row inserted ("SELECT last_insert_rowid()"). Subclasses may 
        /// override this method.
        /// </summary>
        protected virtual SQLiteCommand PrepareIdentityCommand()
        {
            SQLiteCommand sqlcmd = _connection.CreateCommand();
            sqlcmd.CommandText = "SELECT last_insert_rowid()";
            // Prepare needs an open connection.
            sqlcmd.Prepare();

            return sqlcmd;
        }

        /// <overloads>
        /// Create a database parameter for use with command objects.
        /// </overloads>
        /// <param name="paramName">
        /// Label of parameter.
        /// </param>
        /// <param name="type">
        /// DbType of parameter.
        /// </param>
        /// <summary>
        /// Create a database parameter for use with command objects.
        /// </summary>
        /// <returns>
        /// SQLiteParameter instance.
        /// </returns>
        public static SQLiteParameter GetParam(string paramName, DbType type)
        {
            return new SQLiteParameter(paramName, type);
        }

        /// <summary>
        /// Wrapper for creating a string database parameter for use with command objects.
        /// </summary>
        /// <returns>
        /// SQLiteParameter instance.
        /// </returns>
        public static SQLiteParameter GetStringParam(string paramName)
        {
            // Defaults to a length of 255.
            return GetStringParam(paramName, 255);
        }

        public static SQLiteParameter GetStringParam(string paramName, int length)
        {
            return new SQLiteParameter(paramName, DbType.String, length);
        }

        /// <summary>
        /// Wrapper for creating a 64-bit integer database parameter for use with command objects.
        /// </summary>
        /// <returns>
        /// SQLiteParameter instance.
        /// </returns>
        public static SQLiteParameter GetInt64Param(string paramName)
        {
            // Marshal.SizeOf gives 8 for Int64.
            return new SQLiteParameter(paramName, DbType.Int64, Marshal.SizeOf(typeof(Int64)));
        }

        /// <summary>
        /// Wrapper for creating a 32-bit integer database parameter for use with command objects.
        /// </summary>
        /// <returns>
        /// SQLiteParameter instance.
        /// </returns>
        public static SQLiteParameter GetInt32Param(string paramName)
        {
            // Marshal.SizeOf gives 4 for Int32.
            return new SQLiteParameter(paramName, DbType.Int32, Marshal.SizeOf(typeof(Int32)));
        }

        /// <summary>
        /// Wrapper for creating a boolean database parameter for use with command objects.
        /// </summary>
        /// <returns>
        /// SQLiteParameter instance.
        /// </returns>
        public static SQLiteParameter GetBoolParam(string paramName)
        {
            // Marshal.SizeOf gives 4 for Boolean, the unmanaged BOOL size, not the 1 byte of
            // sizeof(bool).
            return new SQLiteParameter(paramName, DbType.Boolean, Marshal.SizeOf(typeof(Boolean)));
        }

        /// <summary>
        /// Dispose any unmanaged ojbects, called by derrived class, also.
        /// </summary>
        /// <param name="disposing">
        /// True when being called not from the destructor.
        /// </param>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
                return;
            }
            ReleaseOnce();
            return;
        }

        /// <summary>
        /// Dispose of any object references that aren't managed by 
        /// the runtime.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
           // Stops the finalizer from running ReleaseResources a second time.
           GC.SuppressFinalize(this);
        }

        private void ReleaseResources()
        {
            ReleaseOnce();
        }

        public DBFile()
        {
            _disposed = false;
            return;
        }
    }
}

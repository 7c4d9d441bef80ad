using System;
using System.Data;
using System.Text;

namespace ValbeTro
{
    /// <summary>
    /// A database file holding a tree of directories and the files in them. Each directory level
    /// is one row of [Directories] ([DirectoryID], [ParentDirectoryID], [DirectoryName]); a name
    /// ends in a backslash and a root's parent is -1. Files are rows of [Files] ([FileID],
    /// [DirectoryID], [FileName]). The derived class creates the schema and sets how many changes
    /// make up one transaction.
    /// </summary>
    public abstract class ManifestDB : DBFile
    {
        protected SQLiteCommand _commandDirectoryIDSelect;

        protected SQLiteCommand _commandDirectoryInsert;

        protected SQLiteCommand _commandFileIDSelect;

        protected SQLiteCommand _commandPathSelect;

        private uint _transactionChanges;

        /// <summary>
        /// The database is the file "name.db3" in the application data folder.
        /// </summary>
        protected ManifestDB(string name)
        {
            Init(string.Format("{0}.db3", name));
        }

        /// <summary>
        /// Keeps only the letters and digits of a name, e.g. "C:\" gives "C"; used to name a
        /// database after a source or volume.
        /// </summary>
        public static string GetAlnum(string name)
        {
            StringBuilder alnum = new StringBuilder();

            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c))
                {
                    alnum.Append(c);
                }
            }

            return alnum.ToString();
        }

        /// <summary>
        /// The number of changes after which IncrementTransactionCount commits.
        /// </summary>
        protected abstract uint MaxTransactionCount { get; }

        /// <summary>
        /// Counts one change in the current transaction and commits once MaxTransactionCount
        /// changes are pending; CommitTransaction starts the next transaction.
        /// </summary>
        protected void IncrementTransactionCount()
        {
            if (++_transactionChanges >= MaxTransactionCount)
            {
                _transactionChanges = 0;
                CommitTransaction();
            }
        }

        protected SQLiteCommand PrepareDirectoryIDSelectCommand()
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "SELECT [DirectoryID] FROM [Directories] WHERE [DirectoryName] = @Name AND [ParentDirectoryID] = @ParentID";
            command.Parameters.Add(GetStringParam(ParameterHead + DBCommon.NameColumn));
            command.Parameters.Add(GetInt64Param(ParameterHead + DBCommon.ParentIDColumn));
            command.Prepare();
            return command;
        }

        protected SQLiteCommand PrepareDirectoryInsertCommand()
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.Transaction = Transaction;
            command.CommandText = "INSERT OR IGNORE INTO [Directories] ([ParentDirectoryID], [DirectoryName]) VALUES (@ParentID, @Name)";
            command.Parameters.Add(GetInt64Param(ParameterHead + DBCommon.ParentIDColumn));
            command.Parameters.Add(GetStringParam(ParameterHead + DBCommon.NameColumn));
            command.Prepare();
            Add(command);
            return command;
        }

        protected virtual SQLiteCommand PrepareFileIDSelectCommand()
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "SELECT [FileID] FROM [Files] WHERE [DirectoryID] = @ID AND [FileName] = @FileName";
            command.Parameters.Add(GetInt64Param("@ID"));
            command.Parameters.Add(GetStringParam("@FileName"));
            command.Prepare();
            return command;
        }

        /// <summary>
        /// The ID of the file in the directory, or -1 when it is not stored.
        /// </summary>
        public virtual long GetFileID(long DirectoryID, string file)
        {
            if (null == _commandFileIDSelect)
            {
                _commandFileIDSelect = PrepareFileIDSelectCommand();
            }

            _commandFileIDSelect.Parameters["@ID"].Value = DirectoryID;
            _commandFileIDSelect.Parameters["@FileName"].Value = file;

            object value = _commandFileIDSelect.ExecuteScalar();
            if (null != value && typeof(DBNull) != value.GetType())
            {
                return Convert.ToInt64(value);
            }

            return -1;
        }

        /// <summary>
        /// Builds the path of a directory by walking its parents up to -1, e.g. "C:\Data\". A
        /// broken link gives an empty string.
        /// </summary>
        public string GetPath(long ID)
        {
            if (null == _commandPathSelect)
            {
                _commandPathSelect = _connection.CreateCommand();
                _commandPathSelect.CommandText = "SELECT [ParentDirectoryID], [DirectoryName] FROM [Directories] WHERE [DirectoryID] = @ID";
                _commandPathSelect.Parameters.Add(GetInt64Param("@ID"));
                _commandPathSelect.Prepare();
            }

            StringBuilder builder = new StringBuilder();
            while (-1 != ID)
            {
                _commandPathSelect.Parameters["@ID"].Value = ID;
                using (SQLiteDataReader reader = _commandPathSelect.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.Read())
                    {
                        ID = reader.GetInt64(0);
                        builder.Insert(0, reader.GetString(1));
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Deletes the directory, every directory below it and the files in them.
        /// </summary>
        public void DeleteDirectory(long ID)
        {
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.Transaction = Transaction;
                command.CommandText =
                    "WITH RECURSIVE [Tree]([DirectoryID]) AS (SELECT @ID UNION ALL SELECT [Directories].[DirectoryID] FROM [Directories] INNER JOIN [Tree] ON [Directories].[ParentDirectoryID] = [Tree].[DirectoryID]) "
                    + "DELETE FROM [Files] WHERE [DirectoryID] IN [Tree]; "
                    + "WITH RECURSIVE [Tree]([DirectoryID]) AS (SELECT @ID UNION ALL SELECT [Directories].[DirectoryID] FROM [Directories] INNER JOIN [Tree] ON [Directories].[ParentDirectoryID] = [Tree].[DirectoryID]) "
                    + "DELETE FROM [Directories] WHERE [DirectoryID] IN [Tree];";
                command.Parameters.AddWithValue("@ID", ID);
                command.ExecuteNonQuery();
            }
            IncrementTransactionCount();
        }

        public void DeleteFile(long directoryID, string file)
        {
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.Transaction = Transaction;
                command.CommandText = "DELETE FROM [Files] WHERE [DirectoryID] = @DirectoryID AND [FileName] = @FileName";
                command.Parameters.AddWithValue("@DirectoryID", directoryID);
                command.Parameters.AddWithValue("@FileName", file);
                command.ExecuteNonQuery();
            }
            IncrementTransactionCount();
        }
    }
}

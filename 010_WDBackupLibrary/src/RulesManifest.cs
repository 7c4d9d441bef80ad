/*
 * Stores backup rules, users, directory chains, session config paths and retrieve-contents folders
 * in one SQLite database, and answers rule queries for the rest of the library. Callers pass paths
 * as string arrays of directory tokens, which become chains of Directories rows. Most queries key
 * on the ID of the first token (the root) as SourceID or DestinationID, while SourcePathID holds
 * the full path. Directory and user lookups insert missing rows, so even reads can write. Static
 * members lock the single shared RulesDB, open it and delegate to it. An instance holds that lock
 * from construction until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MIVIRIO;
using ValbeTro;
using System.IO;

namespace WDBackupLibrary
{
    public class RulesManifest : IDisposable
    {
        /// <summary>
        /// Hidden is private, the default for a nested class, so RulesDB can be named only inside
        /// RulesManifest even though it is internal; outside code reaches the database solely
        /// through RulesManifest's members.
        /// </summary>
        class Hidden
        {
            #region RulesDB

            /// <summary>
            /// Extends ManifestDB with the rules schema and queries. It uses the connection,
            /// transaction, syncRoot, GetPath and the shared directory commands it inherits, and
            /// every statement here runs on that one inherited connection.
            /// </summary>
            internal class RulesDB : ManifestDB, IDisposable
            {
                #region Fields
                /// <summary>
                /// These rule commands are built lazily on first use and then reused, with only
                /// their parameter values changing between calls. Each keeps the Transaction that
                /// was current when it was first built and is registered with the base class
                /// through Add.
                /// </summary>
                private SQLiteCommand _insertRuleCommand;
                private SQLiteCommand _updateRuleCommand;
                private SQLiteCommand _removeRuleCommand;
                private SQLiteCommand _commandEnableForSourceToDestination;
                private SQLiteCommand _commandDisableForSourceToDestination;
                /// <summary>
                /// The session commands are cached the same way as the rule commands, but they are
                /// not prepared and not passed to Add.
                /// </summary>
                private SQLiteCommand _commandInsertSessionConfigPath;
                private SQLiteCommand _commandUpdateSessionConfigPath;
                private SQLiteCommand _commandDisableToDestination;
                #endregion

                #region Ctor
                /// <summary>
                /// Splits the full file name into a file part and a directory part, and always ends
                /// the directory part with a separator. For example, "C:\Data\BackupRules.db3"
                /// gives _file "BackupRules.db3" and _path "C:\Data\". Open joins them again. The
                /// base constructor receives an empty string, and both fields are set after it
                /// returns.
                /// </summary>
                internal RulesDB(string name)
                    : base(string.Empty)
                {
                    _file = System.IO.Path.GetFileName(name);
                    _path = System.IO.Path.GetDirectoryName(name);

                    if (!_path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    {
                        _path = _path + System.IO.Path.DirectorySeparatorChar;
                    }
                }
                #endregion

                #region Destructor
                protected override void Dispose(bool value)
                {
                    base.Dispose(value);
                }
                #endregion

                #region Properties
                protected override uint MaxTransactionCount { get { return 1000; } }
                #endregion

                #region Create

                /// <summary>
                /// Runs each time Open creates a new connection. First the embedded SQL script is
                /// read whole and executed as a single command text, which this provider lets hold
                /// several statements. Then an ALTER adds the ScheduledBackup column with a default
                /// of 0, so rows written without that column read as unscheduled.
                /// </summary>
                protected override void Create()
                {
                    Assembly assembly = this.GetType().Assembly;

                    // The resource name must match the embedded file's namespace-qualified name.
                    // If no such resource exists, GetManifestResourceStream returns null and the
                    // StreamReader constructor then throws, so Open fails.
                    using (Stream stream = assembly.GetManifestResourceStream("WDBackupLibrary.rules.sql"))
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                command.CommandText = reader.ReadToEnd();
                                command.ExecuteNonQuery();
                            }
                        }

                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "ALTER TABLE [Rules] ADD [ScheduledBackup] [bit] DEFAULT (0)";
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (SQLiteException exception)
                            {
                                // The column is already there.
                                if (-2147467259 != Marshal.GetHRForException(exception))
                                {
                                    // Any SQLite error whose HRESULT differs from the one checked
                                    // is rethrown with its original stack, and that ends the Open
                                    // that called Create.
                                    throw;
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Directory Methods

                /// <summary>
                /// Builds the three shared commands the first time they are needed and stores them
                /// in base-class fields, so later inserts and GetDirectoryID reuse the same select,
                /// insert and identity statements. This method does not commit;
                /// GetDirectoryID(string[]) commits after calling it.
                /// </summary>
                public long InsertDirectory(string[] tokens)
                {
                    if (null == _commandDirectoryIDSelect)
                    {
                        _commandDirectoryIDSelect = this.PrepareDirectoryIDSelectCommand();
                    }

                    if (null == _commandDirectoryInsert)
                    {
                        _commandDirectoryInsert = PrepareDirectoryInsertCommand();
                    }

                    if (null == _commandIdentity)
                    {
                        _commandIdentity = this.PrepareIdentityCommand();
                    }

                    return this.InsertDirectory(_commandDirectoryIDSelect, _commandDirectoryInsert, _commandIdentity, tokens);
                }

                /// <summary>
                /// Walks the path one level at a time. Each level is looked up by name and parent
                /// ID, and inserted if missing. The root level uses parent -1. Every stored name
                /// ends in the directory separator (a backslash on Windows); for example, {"C:\", "Docs"} is stored as "C:\" (parent
                /// -1), then "Docs\" whose parent is that row. Returns the ID of the last level, or
                /// -1 for a null or empty array.
                /// </summary>
                protected long InsertDirectory(SQLiteCommand commandSelect, SQLiteCommand commandInsert, SQLiteCommand commandIdentity, string[] tokens)
                {
                    long id = -1;

                    if ((null != tokens) && (0 != tokens.Length))
                    {
                        // Reconstruct the path; insert directories if needed at each step along the way.
                        StringBuilder path = new StringBuilder();
                        int count = tokens.Length;

                        // The ID found or created for each token becomes the parent ID for the
                        // next token, so one running value threads through the whole walk.
                        for (int i = 0; i < count; i++)
                        {
                            // Trailing slashes of either kind are stripped before one separator is
                            // added, so "Docs", "Docs\" and "Docs/" map to the same row.
                            string directory = tokens[i].TrimEnd(new char[] { '\\', '/' });

                            // Account for empty entries.
                            // On Linux the first token of an absolute path is its root, which is empty; it is
                            // kept as the level "/", so a stored path starts at the root.
                            if (!string.IsNullOrEmpty(directory) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                            {
                                // Example: the token "Docs/" trims to "Docs" and is stored as
                                // "Docs\" on Windows or "Docs/" on Linux. On Linux an empty first
                                // token becomes "/".
                                string temp = directory + System.IO.Path.DirectorySeparatorChar;

                                path.Append(temp);

                                // Do we already exist?
                                commandSelect.Parameters[DBFile.ParameterHead + DBCommon.NameColumn].Value = temp;
                                // Binding the previous level's ID as the parent keeps folders of
                                // the same name under different parents apart: "Docs\" under "C:\"
                                // and "Docs\" under "D:\" are two separate rows.
                                commandSelect.Parameters[DBFile.ParameterHead + DBCommon.ParentIDColumn].Value = id;

                                object temp_id = commandSelect.ExecuteScalar();
                                // ExecuteScalar gives null when no row matches and DBNull when the
                                // column is null. Both count as not found and lead to the insert
                                // branch.
                                if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                                {
                                    id = Convert.ToInt64(temp_id);
                                }

                                else
                                {
                                    // Insert this into the db
                                    commandInsert.Parameters[DBFile.ParameterHead + DBCommon.NameColumn].Value = temp;
                                    commandInsert.Parameters[DBFile.ParameterHead + DBCommon.ParentIDColumn].Value = id;
                                    commandInsert.ExecuteNonQuery();

                                    // Get the new ID
                                    temp_id = commandIdentity.ExecuteScalar();
                                    if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                                    {
                                        id = Convert.ToInt64(temp_id);
                                    }
                                }
                            }
                        }
                    }

                    return id;
                }

                /// <summary>
                /// Only the first token of source and of destination is used, so rules are matched
                /// by their root folder IDs, and both arrays must hold at least one element.
                /// GetUserID and GetDirectoryID insert a missing user or root, and GetDirectoryID
                /// commits, so this check can write to the database. With no matching rule the
                /// result is false.
                /// </summary>
                public bool IsScheduledByUser(string user,
                    string[] source, string[] destination, bool bCategoryBackup)
                {
                    bool scheduled = false;

                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT ScheduledBackup FROM Rules WHERE (UserID = @UserID) AND (SourceID = @SourceID) AND (DestinationID = @DestinationID) AND [TypeCategoryBackup] = @TypeCategoryBackup";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "TypeCategoryBackup", bCategoryBackup);


                        using (IDataReader reader = command.ExecuteReader())
                        {

                            while (reader.Read())
                            {
                                // DISTINCT leaves at most two rows, false and true. OR-ing them
                                // means one scheduled rule is enough: rows false and true give
                                // true.
                                scheduled |= reader.GetBoolean(0);

                            }
                        }
                    }
                    return scheduled;
                }

                /// <summary>
                /// Runs the same check as IsScheduledByUser, but across every user and both rule
                /// types, since the query filters on the two root IDs only.
                /// </summary>
                public bool IsScheduled(string[] source, string[] destination)
                {
                    bool scheduled = false;

                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT ScheduledBackup FROM Rules WHERE (SourceID = @SourceID) AND (DestinationID = @DestinationID)";

                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                scheduled |= reader.GetBoolean(0);

                            }
                        }
                    }

                    return scheduled;
                }

                /// <summary>
                /// A read-only copy of the insert walk. It uses the same trimming and root
                /// handling, but the first level with no row ends the walk with -1, so a path that
                /// is only partly stored counts as absent. Example: with "C:\" and "Docs\" stored,
                /// {"C:\","Docs","New"} returns -1 even though two of its levels exist.
                /// </summary>
                protected long GetDirectoryID(SQLiteCommand commandSelect, string[] tokens)
                {
                    long id = -1;

                    if ((null != tokens) && (0 != tokens.Length))
                    {
                        // Reconstruct the path.
                        int count = tokens.Length;

                        for (int i = 0; i < count; i++)
                        {
                            // The trimming and the appended separator must match the insert walk
                            // exactly; otherwise stored names would not be found again and every
                            // lookup would insert a duplicate chain.
                            string directory = tokens[i].TrimEnd(new char[] { '\\', '/' });

                            // Account for empty entries.
                            // On Linux the first token of an absolute path is its root, which is empty; it is
                            // kept as the level "/", so a stored path starts at the root.
                            if (!string.IsNullOrEmpty(directory) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                            {
                                string temp = directory + System.IO.Path.DirectorySeparatorChar;

                                // Do we already exist?
                                commandSelect.Parameters[DBFile.ParameterHead + DBCommon.NameColumn].Value = temp;
                                commandSelect.Parameters[DBFile.ParameterHead + DBCommon.ParentIDColumn].Value = id;

                                object temp_id = commandSelect.ExecuteScalar();
                                if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                                {
                                    id = Convert.ToInt64(temp_id);
                                }

                                else
                                {
                                    return -1;
                                }
                            }
                        }
                    }

                    return id;
                }

                /// <summary>
                /// Get-or-insert. It looks the path up first, and only when the full path is
                /// missing does it insert the absent levels, reusing any that already exist, and
                /// then commit. So any non-empty array creates rows, even when the caller is only
                /// querying. It returns -1 for null or empty input, or when no token yields a
                /// level, for example {""} on Windows.
                /// </summary>
                public long GetDirectoryID(string[] tokens)
                {
                    long id = -1;

                    if ((null != tokens) && (0 != tokens.Length))
                    {
                        // Create a new path select command if needed.
                        if (null == _commandDirectoryIDSelect)
                        {
                            _commandDirectoryIDSelect = this.PrepareDirectoryIDSelectCommand();
                        }

                        id = GetDirectoryID(_commandDirectoryIDSelect, tokens);
                        if (-1 == id)
                        {
                            id = InsertDirectory(tokens);
                            // Just to be sure we can pickup this ID on the next pass.
                            this.CommitTransaction();
                        }
                    }

                    return id;
                }
                #endregion

                #region User Methods

                /// <summary>
                /// The lookup ignores case, because both sides go through UPPER, so "user1" and
                /// "USER1" map to the same row. An unknown name is inserted. If INSERT OR IGNORE
                /// adds no row, the result stays -1. A null or empty name returns -1 without
                /// touching the database. The ID is held as an int and widened to long on return.
                /// </summary>
                public long GetUserID(string user)
                {
                    int id = -1;

                    if (!string.IsNullOrEmpty(user))
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "SELECT [UserID] FROM [Users] WHERE UPPER([Name]) = UPPER(@Name)";
                            command.Parameters.AddWithValue(DBFile.ParameterHead + DBCommon.NameColumn, user);

                            object temp_id = command.ExecuteScalar();
                            if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                            {
                                id = Convert.ToInt32(temp_id);
                            }
                        }

                        if (-1 == id)
                        {
                            using (SQLiteCommand command = _connection.CreateCommand())
                            {
                                command.CommandText = "INSERT OR IGNORE INTO [Users] ([Name]) VALUES (@Name)";
                                command.Parameters.AddWithValue(DBFile.ParameterHead + DBCommon.NameColumn, user);

                                // A positive row count means a user row was added; only then is
                                // the identity command read for the new ID.
                                if (0 < command.ExecuteNonQuery())
                                {
                                    // Get the new ID
                                    if (null == _commandIdentity)
                                    {
                                        _commandIdentity = this.PrepareIdentityCommand();
                                    }

                                    object temp_id = _commandIdentity.ExecuteScalar();
                                    if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                                    {
                                        id = Convert.ToInt32(temp_id);
                                    }
                                }
                            }
                        }
                    }
                    return id;
                }

                /// <summary>
                /// Returns the names as stored, in the order SQLite yields them. An empty Users
                /// table gives an empty array.
                /// </summary>
                public string[] GetUsers()
                {
                    List<string> users = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT Name FROM Users";

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                users.Add(name);
                            }
                        }
                    }

                    return users.ToArray();
                }

                /// <summary>
                /// Counts only rules that have a destination (DestinationID other than -1), so
                /// category rules stored without a destination do not count. The name is compared
                /// with plain =, which SQLite applies case-sensitively by default, unlike
                /// GetUserID. This method never inserts the user.
                /// </summary>
                public bool UserHasRules(string user)
                {
                    bool hasRules = false;

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID WHERE (Users.Name = @Name) AND Rules.DestinationID <> -1";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + DBCommon.NameColumn, user);

                        object count = command.ExecuteScalar();
                        if ((null != count) && (typeof(DBNull) != count.GetType()))
                        {
                            hasRules = (0 != Convert.ToInt64(count));
                        }
                    }

                    return hasRules;
                }

                /// <summary>
                /// Counts every rule of the user, with or without a destination. It goes through
                /// GetUserID, so an unknown non-empty name is first inserted into Users, and the
                /// count for it is then 0.
                /// </summary>
                public bool UserHasAnyRules(string user)
                {
                    bool hasRules = false;

                    long userID = GetUserID(user);

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM Rules WHERE UserID = @UserID";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);

                        object count = command.ExecuteScalar();
                        if ((null != count) && (typeof(DBNull) != count.GetType()))
                        {
                            hasRules = (0 != Convert.ToInt64(count));
                        }
                    }

                    return hasRules;
                }

                /// <summary>
                /// Lists users who have at least one enabled include rule, split by rule type. With
                /// a destination, only rules to that destination's root count; with a null or empty
                /// array, any rule that has a destination counts. DISTINCT over name and type lets
                /// a user appear once in each list when they hold both kinds of rule.
                /// </summary>
                public void GetActiveUsers(string[] destination, out List<string> categoryUsers, out List<string> filefolderUsers)
                {
                    categoryUsers = new List<string>();
                    filefolderUsers = new List<string>();

                    long destinationID = -1;
                    // The WHERE fragment is picked in code from two fixed strings, and the
                    // destination ID itself still goes in as a parameter, so the parameter is
                    // added only when the fragment names it.
                    string destinationClause = "DestinationID != -1";

                    if ((null != destination) && (0 != destination.Length))
                    {
                        destinationID = GetDirectoryID((new string[] { destination[0] }));
                        destinationClause = "DestinationID = @DestinationID";
                    }

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = string.Format("SELECT DISTINCT Users.Name, Rules.TypeCategoryBackup FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID WHERE {0} AND (Rules.Include = 1) AND (Rules.Enabled = 1)", destinationClause);

                        if ((null != destination) && (0 != destination.Length))
                        {
                            command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                        }

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                bool isCategory = reader.GetBoolean(1);

                                // TypeCategoryBackup true puts the user in the category list;
                                // false puts them in the file/folder list.
                                if (isCategory)
                                {
                                    categoryUsers.Add(name);
                                }
                                else
                                {
                                    filefolderUsers.Add(name);
                                }
                            }
                        }
                    }
                }

                #endregion

                #region Rule Methods

                /// <summary>
                /// Returns every rule joined to its user name and its destination folder name. The
                /// LEFT OUTER JOIN keeps rules whose DestinationID is -1 and gives them a null
                /// Destination. Rows with higher SourcePathID values come first, then rows are
                /// ordered by destination. The caller owns the open reader and must dispose it.
                /// </summary>
                public IDataReader GetRules()
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT Rules.RuleID, Users.Name AS [User], Rules.SourceID, Rules.SourcePathID, Rules.SourceFile, Rules.DestinationID, Directories.DirectoryName AS [Destination], Rules.Include, Rules.IncludeSubDirectories, Rules.IgnoreBlacklist, Rules.IncludedCategories, Rules.Enabled, Rules.TypeCategoryBackup AS [IsCategoryRule], Rules.ScheduledBackup FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID LEFT OUTER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID ORDER BY Rules.SourcePathID DESC, Rules.DestinationID";


                        return command.ExecuteReader(CommandBehavior.SingleResult);
                    }
                }

                /// <summary>
                /// SingleRow tells the provider only one row is wanted. An unknown ID gives a
                /// reader with no rows.
                /// </summary>
                public IDataReader GetRuleByID(long ruleID)
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT Rules.RuleID, Users.Name AS [User], Rules.SourceID, Rules.SourcePathID, Rules.SourceFile, Rules.DestinationID, Directories.DirectoryName AS [Destination], Rules.Include, Rules.IncludeSubDirectories, Rules.IgnoreBlacklist, Rules.IncludedCategories, Rules.Enabled, Rules.TypeCategoryBackup AS [IsCategoryRule], Rules.ScheduledBackup FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID LEFT OUTER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE RuleID = @RuleID";

                        command.Parameters.AddWithValue(DBFile.ParameterHead + "RuleID", ruleID);

                        return command.ExecuteReader(CommandBehavior.SingleRow);
                    }
                }

                /// <summary>
                /// Returns every rule of the user, both category and file/folder, because the query
                /// filters on UserID alone. An unknown user name is inserted by GetUserID and then
                /// matches no rows.
                /// </summary>
                public IDataReader GetUserFileFolderRules(string user)
                {
                    long userID = GetUserID(user);

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT Rules.RuleID, Users.Name AS [User], Rules.SourceID, Rules.SourcePathID, Rules.SourceFile, Rules.DestinationID, Directories.DirectoryName AS [Destination], Rules.Include, Rules.IncludeSubDirectories, Rules.IgnoreBlacklist, Rules.IncludedCategories, Rules.Enabled, Rules.TypeCategoryBackup AS [IsCategoryRule], Rules.ScheduledBackup FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID LEFT OUTER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE Rules.UserID = @UserID ORDER BY Rules.SourcePathID DESC";

                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);

                        return command.ExecuteReader(CommandBehavior.SingleResult);
                    }
                }

                /// <summary>
                /// Narrows the results to one user, one source root and one destination root. All
                /// three IDs come from get-or-insert lookups, so an unseen user or folder is
                /// created before the empty result comes back.
                /// </summary>
                public IDataReader GetUserRules(string user, string[] source, string[] destination)
                {
                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = @"SELECT Rules.RuleID, Users.Name AS [User], Rules.SourceID, Rules.SourcePathID, Rules.SourceFile, Rules.DestinationID, Directories.DirectoryName AS [Destination], Rules.Include, Rules.IncludeSubDirectories, Rules.IgnoreBlacklist, Rules.IncludedCategories, Rules.Enabled, Rules.TypeCategoryBackup AS [IsCategoryRule], Rules.ScheduledBackup FROM Rules INNER JOIN Users ON Rules.UserID = Users.UserID LEFT OUTER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE Rules.UserID = @UserID AND Rules.SourceID = @SourceID AND Rules.DestinationID = @DestinationID ORDER BY Rules.SourcePathID DESC";

                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);

                        return command.ExecuteReader(CommandBehavior.SingleResult);
                    }
                }

                /// <summary>
                /// Writes one rule. source_id is the root folder of sourcePath and source_path_id
                /// is the whole path: for {"C:\","Docs","Work"} they resolve the chain up to "C:\"
                /// and up to "Work\". A missing or empty destination is stored as -1, which the
                /// category queries read as having no destination. The full parameter set is bound
                /// to both the insert and the update.
                /// </summary>
                public void SetRule(string user, string[] sourcePath, string[] destination, string sourceFile, bool isCategoryRule, bool isInclude, bool isIncludeSubDirectories, bool ignoreBlacklist, int flags, bool isEnabled, bool isScheduled)
                {
                    long user_id = this.GetUserID(user);
                    // sourcePath must hold at least one token, because its first element is read
                    // directly.
                    long source_id = this.GetDirectoryID((new string[] { sourcePath[0] }));
                    long source_path_id = this.GetDirectoryID(sourcePath);
                    long destination_id = -1;

                    if ((null != destination) && (0 != destination.Length) && !string.IsNullOrEmpty(destination[0]))
                    {
                        destination_id = this.GetDirectoryID((new string[] { destination[0] }));
                    }

                    // Try to insert, if that doesn't work, then try to update an existing rule.

                    // Create the command if it isn't already set.
                    if (null == _insertRuleCommand)
                    {
                        _insertRuleCommand = _connection.CreateCommand();
                        _insertRuleCommand.Transaction = this.Transaction;

                        _insertRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourceID"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourcePathID"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetStringParam(DBFile.ParameterHead + "SourceFile"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Type"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Include"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "IncludeSubDirectories"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "IgnoreBlacklist"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetInt32Param(DBFile.ParameterHead + "IncludedCategroies"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Enabled"));
                        _insertRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + DBCommon.Scheduled));

                        _insertRuleCommand.CommandText = "INSERT OR IGNORE INTO [Rules] ([UserID], [SourceID], [SourcePathID], [SourceFile], [DestinationID], [TypeCategoryBackup], [Include], [IncludeSubDirectories], [IgnoreBlacklist], [IncludedCategories], [Enabled], [ScheduledBackup]) VALUES (@UserID, @SourceID, @SourcePathID, @SourceFile, @DestinationID, @Type, @Include, @IncludeSubDirectories, @IgnoreBlacklist, @IncludedCategroies, @Enabled, @Scheduled)";
                        _insertRuleCommand.Prepare();

                        this.Add(_insertRuleCommand);
                    }

                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "UserID"].Value = user_id;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "SourceID"].Value = source_id;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "SourcePathID"].Value = source_path_id;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "SourceFile"].Value = sourceFile;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destination_id;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "Type"].Value = isCategoryRule;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "Include"].Value = isInclude;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "IncludeSubDirectories"].Value = isIncludeSubDirectories;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "IgnoreBlacklist"].Value = ignoreBlacklist;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "IncludedCategroies"].Value = flags;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + "Enabled"].Value = isEnabled;
                    _insertRuleCommand.Parameters[DBFile.ParameterHead + DBCommon.Scheduled].Value = isScheduled;

                    // Zero rows from INSERT OR IGNORE means the insert was ignored. The update
                    // then rewrites Include, IncludeSubDirectories, IgnoreBlacklist,
                    // IncludedCategories, Enabled and ScheduledBackup on the matching row, and
                    // leaves the key columns as they are.
                    if (0 == _insertRuleCommand.ExecuteNonQuery())
                    {
                        if (null == _updateRuleCommand)
                        {
                            _updateRuleCommand = _connection.CreateCommand();
                            _updateRuleCommand.Transaction = this.Transaction;

                            _updateRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourceID"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourcePathID"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetStringParam(DBFile.ParameterHead + "SourceFile"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Type"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Include"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "IncludeSubDirectories"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "IgnoreBlacklist"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetInt32Param(DBFile.ParameterHead + "IncludedCategroies"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Enabled"));
                            _updateRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + DBCommon.Scheduled));

                            // The WHERE keys (user, source path, file name compared with UPPER,
                            // destination and type) are the same ones RemoveRule uses, so a rule
                            // written here can be removed by calling RemoveRule with the same
                            // arguments.
                            _updateRuleCommand.CommandText = "UPDATE [Rules] SET [Include] = @Include, [IncludeSubDirectories] = @IncludeSubDirectories, [IgnoreBlacklist] = @IgnoreBlacklist, [IncludedCategories] = @IncludedCategroies, [Enabled] = @Enabled, [ScheduledBackup] = @Scheduled WHERE [UserID] = @UserID AND [SourcePathID] = @SourcePathID AND UPPER([SourceFile]) = UPPER(@SourceFile) AND [DestinationID] = @DestinationID AND [TypeCategoryBackup] = @Type";
                            _updateRuleCommand.Prepare();

                            this.Add(_updateRuleCommand);
                        }

                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "UserID"].Value = user_id;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "SourceID"].Value = source_id;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "SourcePathID"].Value = source_path_id;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "SourceFile"].Value = sourceFile;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destination_id;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "Type"].Value = isCategoryRule;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "Include"].Value = isInclude;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "IncludeSubDirectories"].Value = isIncludeSubDirectories;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "IgnoreBlacklist"].Value = ignoreBlacklist;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "IncludedCategroies"].Value = flags;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + "Enabled"].Value = isEnabled;
                        _updateRuleCommand.Parameters[DBFile.ParameterHead + DBCommon.Scheduled].Value = isScheduled;

                        _updateRuleCommand.ExecuteNonQuery();
                    }
                }

                /// <summary>
                /// Deletes the rule found by the same key as SetRule's update. SourceFile is
                /// compared with UPPER on both sides, so "A.txt" and "a.TXT" match. If no row
                /// matches, nothing is deleted and no error is raised. SourceID is not part of the
                /// key.
                /// </summary>
                public void RemoveRule(string user, string[] sourcePath, string[] destination, string sourceFile, bool isCategoryRule)
                {
                    long user_id = this.GetUserID(user);
                    long source_path_id = this.GetDirectoryID(sourcePath);
                    long destination_id = -1;

                    if ((null != destination) && (0 != destination.Length) && !string.IsNullOrEmpty(destination[0]))
                    {
                        destination_id = this.GetDirectoryID((new string[] { destination[0] }));
                    }

                    if (null == _removeRuleCommand)
                    {
                        _removeRuleCommand = _connection.CreateCommand();
                        _removeRuleCommand.Transaction = this.Transaction;

                        _removeRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                        _removeRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourcePathID"));
                        _removeRuleCommand.Parameters.Add(DBFile.GetStringParam(DBFile.ParameterHead + "SourceFile"));
                        _removeRuleCommand.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                        _removeRuleCommand.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Type"));

                        _removeRuleCommand.CommandText = "DELETE FROM Rules WHERE [UserID] = @UserID AND [SourcePathID] = @SourcePathID AND UPPER([SourceFile]) = UPPER(@SourceFile) AND [DestinationID] = @DestinationID AND [TypeCategoryBackup] = @Type";
                        _removeRuleCommand.Prepare();

                        this.Add(_removeRuleCommand);
                    }

                    _removeRuleCommand.Parameters[DBFile.ParameterHead + "UserID"].Value = user_id;
                    _removeRuleCommand.Parameters[DBFile.ParameterHead + "SourcePathID"].Value = source_path_id;
                    _removeRuleCommand.Parameters[DBFile.ParameterHead + "SourceFile"].Value = sourceFile;
                    _removeRuleCommand.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destination_id;
                    _removeRuleCommand.Parameters[DBFile.ParameterHead + "Type"].Value = isCategoryRule;

                    _removeRuleCommand.ExecuteNonQuery();
                }

                /// <summary>
                /// Acts on every rule of the user that runs from the source root to the destination
                /// root with the given type. Enabling also writes the scheduled flag; disabling
                /// leaves ScheduledBackup unchanged. Both cached commands are created on the first
                /// call, whichever branch then runs.
                /// </summary>
                public void EnableForSourceToDestination(string user, string[] source, string[] destination, bool enabled, bool typeCategoryBackup, bool scheduled)
                {
                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    if (null == _commandEnableForSourceToDestination)
                    {
                        _commandEnableForSourceToDestination = _connection.CreateCommand();
                        _commandEnableForSourceToDestination.Transaction = this.Transaction;
                        _commandEnableForSourceToDestination.CommandText = "UPDATE [Rules] SET [Enabled] = @Enabled, [ScheduledBackup] = @ScheduledBackup WHERE [UserID] = @UserID AND [SourceID] = @SourceID AND [DestinationID] = @DestinationID AND [TypeCategoryBackup] = @TypeCategoryBackup";

                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Enabled"));
                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourceID"));
                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "TypeCategoryBackup"));
                        _commandEnableForSourceToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "ScheduledBackup"));

                        this.Add(_commandEnableForSourceToDestination);
                    }

                    if (null == _commandDisableForSourceToDestination)
                    {
                        _commandDisableForSourceToDestination = _connection.CreateCommand();
                        _commandDisableForSourceToDestination.Transaction = this.Transaction;
                        _commandDisableForSourceToDestination.CommandText = "UPDATE [Rules] SET [Enabled] = @Enabled WHERE [UserID] = @UserID AND [SourceID] = @SourceID AND [DestinationID] = @DestinationID AND [TypeCategoryBackup] = @TypeCategoryBackup";

                        _commandDisableForSourceToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "Enabled"));
                        _commandDisableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                        _commandDisableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourceID"));
                        _commandDisableForSourceToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                        _commandDisableForSourceToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "TypeCategoryBackup"));

                        this.Add(_commandDisableForSourceToDestination);
                    }

                    // Example: enabled true with scheduled true sets Enabled to 1 and
                    // ScheduledBackup to 1. Enabled false goes to the second command and sets only
                    // Enabled to 0.
                    if (enabled)
                    {
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "Enabled"].Value = enabled;
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "ScheduledBackup"].Value = scheduled;
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "UserID"].Value = userID;
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "SourceID"].Value = sourceID;
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destinationID;
                        _commandEnableForSourceToDestination.Parameters[DBFile.ParameterHead + "TypeCategoryBackup"].Value = typeCategoryBackup;
                        _commandEnableForSourceToDestination.ExecuteNonQuery();
                        return;
                    }

                    _commandDisableForSourceToDestination.Parameters[DBFile.ParameterHead + "Enabled"].Value = enabled;
                    _commandDisableForSourceToDestination.Parameters[DBFile.ParameterHead + "UserID"].Value = userID;
                    _commandDisableForSourceToDestination.Parameters[DBFile.ParameterHead + "SourceID"].Value = sourceID;
                    _commandDisableForSourceToDestination.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destinationID;
                    _commandDisableForSourceToDestination.Parameters[DBFile.ParameterHead + "TypeCategoryBackup"].Value = typeCategoryBackup;
                    _commandDisableForSourceToDestination.ExecuteNonQuery();
                }

                /// <summary>
                /// Covers the same rule set as the disable branch of EnableForSourceToDestination,
                /// but the 0 is written into the SQL instead of being passed as a parameter.
                /// </summary>
                public void DisableToDestination(string user, string[] source, string[] destination, bool typeCategoryBackup)
                {
                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    if (null == _commandDisableToDestination)
                    {
                        _commandDisableToDestination = _connection.CreateCommand();
                        _commandDisableToDestination.Transaction = this.Transaction;
                        _commandDisableToDestination.CommandText = "UPDATE [Rules] SET [Enabled] = 0 WHERE [UserID] = @UserID AND [SourceID] = @SourceID AND [DestinationID] = @DestinationID AND [TypeCategoryBackup] = @TypeCategoryBackup";

                        _commandDisableToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "UserID"));
                        _commandDisableToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SourceID"));
                        _commandDisableToDestination.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "DestinationID"));
                        _commandDisableToDestination.Parameters.Add(DBFile.GetBoolParam(DBFile.ParameterHead + "TypeCategoryBackup"));

                        this.Add(_commandDisableToDestination);
                    }

                    _commandDisableToDestination.Parameters[DBFile.ParameterHead + "UserID"].Value = userID;
                    _commandDisableToDestination.Parameters[DBFile.ParameterHead + "SourceID"].Value = sourceID;
                    _commandDisableToDestination.Parameters[DBFile.ParameterHead + "DestinationID"].Value = destinationID;
                    _commandDisableToDestination.Parameters[DBFile.ParameterHead + "TypeCategoryBackup"].Value = typeCategoryBackup;
                    _commandDisableToDestination.ExecuteNonQuery();
                }

                /// <summary>
                /// Disables rules by their source and destination roots alone, so rules of every
                /// user and both types are affected.
                /// </summary>
                public void DisableBackup(string[] source, string[] destination)
                {
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE [Rules] SET [Enabled] = 0 WHERE [SourceID] = @SourceID AND [DestinationID] = @DestinationID";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                        command.ExecuteNonQuery();
                    }
                }

                /// <summary>
                /// Deletes every rule whose source root or destination root is the folder named by
                /// the first token, for all users. Directories rows are left in place. A null or
                /// empty array does nothing.
                /// </summary>
                public void DeleteRules(string[] path)
                {
                    if ((null != path) && (0 != path.Length))
                    {
                        long id = GetDirectoryID((new string[] { path[0] }));

                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "DELETE FROM Rules WHERE DestinationID = @ID OR SourceID = @ID";
                            command.Parameters.AddWithValue(DBFile.ParameterHead + "ID", id);
                            command.ExecuteNonQuery();
                        }
                    }
                }

                /// <summary>
                /// Disables instead of deleting: every rule to that destination root gets Enabled =
                /// 0, so it can be turned on again later. A null or empty array does nothing.
                /// </summary>
                public void StopAllBackupsToDestination(string[] destination)
                {
                    if ((null != destination) && (0 != destination.Length))
                    {
                        long destinationID = GetDirectoryID((new string[] { destination[0] }));

                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "UPDATE [Rules] SET [Enabled] = 0 WHERE DestinationID = @DestinationID";
                            command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                            command.ExecuteNonQuery();
                        }
                    }
                }

                /// <summary>
                /// Sets Enabled to 0 on every scheduled rule, across all users, sources and
                /// destinations. ScheduledBackup stays 1 on those rows.
                /// </summary>
                public void DisableScheduledBackups()
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE Rules SET [Enabled] = 0 WHERE [ScheduledBackup] = 1";
                        command.ExecuteNonQuery();
                    }
                }

                #endregion

                #region Session Methods

                /// <summary>
                /// Maps the root folder of a session to a full config directory path. The insert is
                /// tried first. When INSERT OR IGNORE adds no row, the update rewrites
                /// ConfigPathDirectoryID on every row with that session ID. Both arrays must be
                /// non-empty; the RulesManifest wrapper checks this.
                /// </summary>
                public void SetSessionConfigPath(string[] session, string[] configPath)
                {
                    long sessionID = GetDirectoryID((new string[] { session[0] }));
                    long configPathID = GetDirectoryID(configPath);

                    if (null == _commandInsertSessionConfigPath)
                    {
                        _commandInsertSessionConfigPath = _connection.CreateCommand();
                        _commandInsertSessionConfigPath.Transaction = this.Transaction;
                        _commandInsertSessionConfigPath.CommandText = "INSERT OR IGNORE INTO [SessionConfigPath] ([SessionDirectoryID], [ConfigPathDirectoryID]) VALUES (@SessionDirectoryID, @ConfigPathDirectoryID);";
                        _commandInsertSessionConfigPath.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SessionDirectoryID"));
                        _commandInsertSessionConfigPath.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "ConfigPathDirectoryID"));
                    }

                    _commandInsertSessionConfigPath.Parameters[DBFile.ParameterHead + "SessionDirectoryID"].Value = sessionID;
                    _commandInsertSessionConfigPath.Parameters[DBFile.ParameterHead + "ConfigPathDirectoryID"].Value = configPathID;

                    if (0 == _commandInsertSessionConfigPath.ExecuteNonQuery())
                    {
                        if (null == _commandUpdateSessionConfigPath)
                        {
                            _commandUpdateSessionConfigPath = _connection.CreateCommand();
                            _commandUpdateSessionConfigPath.Transaction = this.Transaction;
                            _commandUpdateSessionConfigPath.CommandText = "UPDATE [SessionConfigPath] SET [ConfigPathDirectoryID] = @ConfigPathDirectoryID WHERE ([SessionDirectoryID] = @SessionDirectoryID);";
                            _commandUpdateSessionConfigPath.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SessionDirectoryID"));
                            _commandUpdateSessionConfigPath.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "ConfigPathDirectoryID"));
                        }

                        _commandUpdateSessionConfigPath.Parameters[DBFile.ParameterHead + "SessionDirectoryID"].Value = sessionID;
                        _commandUpdateSessionConfigPath.Parameters[DBFile.ParameterHead + "ConfigPathDirectoryID"].Value = configPathID;
                        _commandUpdateSessionConfigPath.ExecuteNonQuery();
                    }
                }

                /// <summary>
                /// Returns string.Empty when the session has no mapping. Otherwise the stored
                /// directory ID is turned back into text through the base GetPath.
                /// </summary>
                public string GetSessionConfigPath(string[] session)
                {
                    long sessionID = GetDirectoryID((new string[] { session[0] }));
                    string path = string.Empty;

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT [ConfigPathDirectoryID] from [SessionConfigPath] WHERE ([SessionDirectoryID] = @SessionDirectoryID);";
                        command.Parameters.Add(DBFile.GetInt64Param(DBFile.ParameterHead + "SessionDirectoryID"));
                        command.Parameters[DBFile.ParameterHead + "SessionDirectoryID"].Value = sessionID;

                        object temp_id = command.ExecuteScalar();
                        if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                        {
                            long configPathID = Convert.ToInt64(temp_id);
                            path = GetPath(configPathID);
                        }
                    }

                    return path;
                }

                #endregion

                #region Retrieve Contents Methods

                public void SetRetrieveContentsFolder(string user, string[] path)
                {
                    long userID = GetUserID(user);
                    long directoryID = GetDirectoryID(path);

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM [RetrieveContents] WHERE [User_ID] = @UserID";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);
                        command.ExecuteNonQuery();

                        command.CommandText = "INSERT INTO [RetrieveContents] ([Directory_ID], [User_ID]) VALUES (@DirectoryID, @UserID)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DirectoryID", directoryID);
                        command.ExecuteNonQuery();
                    }
                }

                /// <summary>
                /// Returns string.Empty when the user has no retrieve-contents row. Otherwise it
                /// returns the directory text from GetPath.
                /// </summary>
                public string GetRetrieveContentsFolder(string user)
                {
                    long userID = GetUserID(user);
                    long directoryID = -1;

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT [Directory_ID] FROM [RetrieveContents] WHERE [User_ID] = @UserID";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);

                        object temp_id = command.ExecuteScalar();
                        if ((null != temp_id) && (typeof(DBNull) != temp_id.GetType()))
                        {
                            directoryID = Convert.ToInt64(temp_id);
                            string path = GetPath(directoryID);
                            return path;
                        }
                    }

                    return string.Empty;
                }

                #endregion

                #region Query Methods

                /// <summary>
                /// Returns the root folder names of the sources of all enabled rules, each listed
                /// once, whatever their user, type or destination.
                /// </summary>
                public string[] GetEnabledBackupSources()
                {
                    List<string> sources = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.SourceID = Directories.DirectoryID WHERE (Rules.Enabled = 1)";

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                sources.Add(name);
                            }
                        }
                    }

                    return sources.ToArray();
                }

                /// <summary>
                /// continuousOnly drops rules that have ScheduledBackup set. The inner join keeps
                /// only rules whose DestinationID matches a Directories row. source must hold at
                /// least one element.
                /// </summary>
                public string[] GetEnabledBackupDestinations(string[] source, bool continuousOnly)
                {
                    List<string> destinations = new List<string>();

                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    // -1 here means the source root could not be resolved. The method then returns
                    // an empty array without running the query.
                    if (-1 != sourceID)
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            if (continuousOnly)
                            {
                                command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE (Rules.Enabled = 1) AND (Rules.ScheduledBackup = 0) AND Rules.SourceID = @SourceID";
                            }
                            else
                            {
                                command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE (Rules.Enabled = 1) AND Rules.SourceID = @SourceID";
                            }

                            command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);

                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string name = reader.GetString(0);
                                    destinations.Add(name);
                                }
                            }
                        }
                    }

                    return destinations.ToArray();
                }

                /// <summary>
                /// The same query as the source-specific overload, but over every source.
                /// </summary>
                public string[] GetEnabledBackupDestinations(bool continuousOnly)
                {
                    List<string> destinations = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        if (continuousOnly)
                        {
                            command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE (Rules.Enabled = 1) AND (Rules.ScheduledBackup = 0)";
                        }
                        else
                        {
                            command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE (Rules.Enabled = 1)";
                        }

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                destinations.Add(name);
                            }
                        }
                    }

                    return destinations.ToArray();
                }

                /// <summary>
                /// Returns the source root names of file/folder rules (TypeCategoryBackup 0) that
                /// go to one destination root, whether enabled or not. A null or empty destination
                /// gives an empty array without a query.
                /// </summary>
                public string[] GetDestinationFileFolderSources(string[] destination)
                {
                    List<string> sources = new List<string>();

                    if ((null != destination) && (0 != destination.Length))
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Directories INNER JOIN Rules ON Rules.SourceID = Directories.DirectoryID WHERE ((Rules.DestinationID = @DestinationID) AND (Rules.TypeCategoryBackup = 0))";

                            long destinationID = GetDirectoryID((new string[] { destination[0] }));
                            command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);

                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string name = reader.GetString(0);
                                    sources.Add(name);
                                }
                            }
                        }
                    }

                    return sources.ToArray();
                }

                /// <summary>
                /// Lists all destinations used by file/folder rules, enabled or not. The next
                /// method adds the Enabled filter.
                /// </summary>
                public string[] GetFileFolderDestinations()
                {
                    List<string> destinations = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE Rules.TypeCategoryBackup = 0";

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                destinations.Add(name);
                            }
                        }
                    }

                    return destinations.ToArray();
                }

                public string[] GetEnabledFileFolderDestinations()
                {
                    List<string> destinations = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE Rules.TypeCategoryBackup = 0 AND Rules.Enabled = 1";

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                destinations.Add(name);
                            }
                        }
                    }

                    return destinations.ToArray();
                }

                public string[] GetBackupSources(string[] destination)
                {
                    List<string> sources = new List<string>();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        bool hasDestination = (null != destination) && (0 != destination.Length);

                        command.CommandText = string.Format("SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.SourceID = Directories.DirectoryID WHERE {0}Rules.Enabled = 1", (hasDestination ? "Rules.DestinationID = @DestinationID AND " : string.Empty));

                        if (hasDestination)
                        {
                            long destinationID = GetDirectoryID((new string[] { destination[0] }));
                            command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);
                        }

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string name = reader.GetString(0);
                                sources.Add(name);
                            }
                        }
                    }

                    return sources.ToArray();
                }

                /// <summary>
                /// Collects what enabled include rules on a volume cover, across all users and
                /// destinations. A rule with no SourceFile names a folder and goes to paths. A rule
                /// with a SourceFile names a file, built by appending the name straight to the
                /// folder text from GetPath: if GetPath gives "C:\Docs\", the file "a.txt" yields
                /// "C:\Docs\a.txt".
                /// </summary>
                public void GetBackupScanPathsAndFiles(string[] volume, out List<string> paths, out List<string> files)
                {
                    paths = new List<string>();
                    files = new List<string>();

                    // volume must hold at least one element; only its first token is used as the
                    // source root.
                    long sourceID = GetDirectoryID((new string[] { volume[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT SourcePathID, SourceFile FROM Rules WHERE ((Include = 1) AND (Enabled = 1) AND (SourceID = @SourceID))";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long pathID = reader.GetInt64(0);
                                // IsDBNull is checked first, so a null SourceFile column becomes a
                                // null string and the row counts as a folder.
                                string file = reader.IsDBNull(1) ? null : reader.GetString(1);
                                string path = GetPath(pathID);

                                if (string.IsNullOrEmpty(file))
                                {
                                    paths.Add(path);
                                }
                                else
                                {
                                    files.Add(path + file);
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// Returns the folders of the user's category include rules on this volume that
                /// have no destination (DestinationID -1). The Enabled state is not checked, and
                /// both the user and the volume root are looked up with get-or-insert.
                /// </summary>
                public string[] GetCategoryTallyScanPaths(string user, string[] volume)
                {
                    List<string> paths = new List<string>();

                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { volume[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT SourcePathID FROM Rules WHERE (Include = 1) AND (TypeCategoryBackup = 1) AND (SourceID = @SourceID) AND (DestinationID = -1) AND (UserID = @UserID)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long pathID = reader.GetInt64(0);
                                string path = GetPath(pathID);
                                paths.Add(path);
                            }
                        }
                    }

                    return paths.ToArray();
                }

                /// <summary>
                /// Unlike the other volume queries, this one resolves the whole volume array as the
                /// source ID, not just its first token. It returns a one-column DataTable of
                /// destination names for enabled rules whose TypeCategoryBackup is not 1.
                /// </summary>
                public DataTable EnabledSourceFileFolderDestinations(string[] volume)
                {
                    DataTable table = new DataTable();

                    long sourceID = GetDirectoryID(volume);

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT Directories.DirectoryName FROM Rules INNER JOIN Directories ON Rules.DestinationID = Directories.DirectoryID WHERE (Rules.Enabled = 1) AND (Rules.TypeCategoryBackup <> 1) AND (Rules.SourceID = @SourceID)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            // DataTable.Load reads the reader to its end and takes the table's
                            // columns from the reader's schema.
                            table.Load(reader);
                        }
                    }

                    return table;
                }

                /// <summary>
                /// Returns one row per distinct combination of source, destination, scheduled and
                /// enabled among rules that have a destination. "- 1" in the SQL is a unary minus,
                /// so it means the same as -1.
                /// </summary>
                public DataTable Snapshot()
                {
                    DataTable table = new DataTable();

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT SourceID, DestinationID, ScheduledBackup, Enabled FROM Rules WHERE (DestinationID <> - 1)";

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            table.Load(reader);
                        }
                    }

                    return table;
                }

                /// <summary>
                /// Returns the OR of the IncludedCategories bitmasks of enabled category include
                /// rules on the volume that have a destination. Example: masks 0x1 and 0x4 give
                /// 0x5. No matching rule gives 0.
                /// </summary>
                public int GetIncludedCategories(string[] volume)
                {
                    int categories = 0;

                    long sourceID = GetDirectoryID((new string[] { volume[0] }));

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DISTINCT IncludedCategories FROM Rules WHERE (SourceID = @SourceID) AND (DestinationID <> - 1) AND (TypeCategoryBackup = 1) AND (Include = 1) AND (Enabled = 1)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                categories |= reader.GetInt32(0);
                            }
                        }
                    }

                    return categories;
                }

                /// <summary>
                /// HasRules separates "no rows" from "rows whose masks are all zero": both return
                /// Categories.None, but only the second sets HasRules. With no destination the
                /// lookup uses -1, which matches category rules stored without one. Enabled is not
                /// checked.
                /// </summary>
                public Categories GetCategories(string user, string[] source, string[] destination, out bool HasRules)
                {
                    Categories categories = Categories.None;
                    HasRules = false;

                    long userID = GetUserID(user);
                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = -1;

                    if ((null != destination) && (0 != destination.Length) && !string.IsNullOrEmpty(destination[0]))
                    {
                        destinationID = GetDirectoryID((new string[] { destination[0] }));
                    }

                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT IncludedCategories FROM Rules WHERE (TypeCategoryBackup = 1) AND (DestinationID = @DestinationID) AND (SourceID = @SourceID) AND (UserID = @UserID) AND (Include = 1)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "UserID", userID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                HasRules = true;

                                // do/while is used because the Read in the if has already moved to
                                // the first row; a plain while loop would skip that row.
                                do
                                {
                                    int value = reader.GetInt32(0);
                                    categories |= (Categories)value;
                                }
                                while (reader.Read());
                            }
                        }
                    }

                    return categories;
                }

                /// <summary>
                /// Builds the backup set for one source root and one destination root from enabled
                /// rules. Include rules fill includedPaths and includedFiles and add to the
                /// returned category mask; exclude rules fill the excluded lists. Afterwards, each
                /// user's retrieve-contents folder that lies on this source is added to
                /// excludedPaths. Only excludedPaths comes back sorted.
                /// </summary>
                public int GetBackupSet(string[] source, string[] destination, out List<string> includedPaths, out List<string> includedFiles, out List<string> excludedPaths, out List<string> excludedFiles)
                {
                    includedPaths = new List<string>();
                    includedFiles = new List<string>();
                    excludedPaths = new List<string>();
                    excludedFiles = new List<string>();

                    int categories = 0;

                    long sourceID = GetDirectoryID((new string[] { source[0] }));
                    long destinationID = GetDirectoryID((new string[] { destination[0] }));

                    // Included paths and files.
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT SourcePathID, SourceFile, IncludedCategories FROM Rules WHERE (Include = 1) AND (Enabled = 1) AND (SourceID = @SourceID) AND (DestinationID = @DestinationID)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long pathID = reader.GetInt64(0);
                                string file = reader.IsDBNull(1) ? null : reader.GetString(1);
                                string path = GetPath(pathID);
                                int included = reader.GetInt32(2);

                                // A rule that stores 0 adds 0xF000 to the mask instead. Example:
                                // stored masks 0 and 0x0003 give 0xF003. With no include rules the
                                // result is 0.
                                if (0 == included)
                                {
                                    included = 0xF000;
                                }

                                categories |= included;

                                if (string.IsNullOrEmpty(file))
                                {
                                    includedPaths.Add(path);
                                }
                                else
                                {
                                    includedFiles.Add(path + file);
                                }
                            }
                        }
                    }

                    // Excluded paths and files.
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT SourcePathID, SourceFile FROM Rules WHERE (Include = 0) AND (Enabled = 1) AND (SourceID = @SourceID) AND (DestinationID = @DestinationID)";
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "SourceID", sourceID);
                        command.Parameters.AddWithValue(DBFile.ParameterHead + "DestinationID", destinationID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                long pathID = reader.GetInt64(0);
                                string file = reader.IsDBNull(1) ? null : reader.GetString(1);
                                string path = GetPath(pathID);

                                if (string.IsNullOrEmpty(file))
                                {
                                    excludedPaths.Add(path);
                                }
                                else
                                {
                                    excludedFiles.Add(path + file);
                                }
                            }
                        }
                    }

                    // Never back up the users' retrieve contents folders on this source.
                    excludedPaths.Sort(StringComparer.InvariantCultureIgnoreCase);

                    // RulesManifest.GetUsers takes the lock on Rules again. That lock is a
                    // Monitor, which the same thread may re-enter, so the call does not block when
                    // this runs under a static wrapper or an instance's hold.
                    string[] users = RulesManifest.GetUsers();
                    foreach (string user in users)
                    {
                        string folder = GetRetrieveContentsFolder(user);
                        // A case-insensitive prefix test against the source root: root "D:\"
                        // matches the folder "D:\Restore\". A user with no folder gives
                        // string.Empty, which never starts with a non-empty root, so that user
                        // adds nothing.
                        if (folder.StartsWith(source[0], StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The earlier sort with the same comparer is what makes BinarySearch
                            // valid here. A negative result is the bitwise complement of the
                            // insertion point, so Insert(~index) keeps the list sorted, and a
                            // folder that is already listed is not added twice.
                            int index = excludedPaths.BinarySearch(folder, StringComparer.InvariantCultureIgnoreCase);
                            if (index < 0)
                            {
                                excludedPaths.Insert(~index, folder);
                            }
                        }
                    }

                    return categories;
                }

                #endregion

                #region Open

                /// <summary>
                /// Copies the rules database from a fixed older location under the common
                /// application data folder. The copy happens only when the new file does not exist
                /// yet and the older one does. Any exception is logged with an empty source text
                /// and then swallowed, so Open continues and Create sets up the schema on a fresh
                /// file.
                /// </summary>
                private void TryBackupExisting(string file)
                {
                    try
                    {
                        string oldPath = System.IO.Path.Combine(new string[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObsaVio", "WDRulesEngine", "BackupRules.db3" });

                        // Carry the rules over from the older location when there is no database yet.
                        if (!MIVIRIO.File.Exists(file) && MIVIRIO.File.Exists(oldPath))
                        {
                            string connectionString = string.Format("Data Source = {0}; Default Timeout = 60; Synchronous = Full; Journal Mode = Delete; UseUTF16Encoding = True;", oldPath);

                            using (SQLiteConnection source = new SQLiteConnection(connectionString))
                            {
                                source.Open();

                                // The target connection uses the base ConnectionString, so the
                                // copy goes to whatever file that string names; the file argument
                                // is used only for the existence check.
                                using (SQLiteConnection target = new SQLiteConnection(ConnectionString))
                                {
                                    target.Open();
                                    // SQLite's online backup copies the old "main" database into
                                    // the target's "main". -1 copies all pages in one step, and
                                    // null with 0 means no progress callback and no retry wait.
                                    source.BackupDatabase(target, "main", "main", -1, null, 0);
                                    target.Close();
                                }

                                source.Close();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        EventLogger.Singleton.LogError("", exception.Message);
                    }
                }

                /// <summary>
                /// Runs under the base syncRoot. The first call migrates the old file if needed,
                /// connects with the base ConnectionString plus a read-only flag when asked, and
                /// runs Create. Later calls keep that connection, so readOnly matters only on the
                /// first call. A connection that exists but is neither open nor connecting is
                /// reopened, and foreign key enforcement is switched on for it.
                /// </summary>
                public override void Open(bool readOnly)
                {
                    lock (syncRoot)
                    {
                        if (null == _connection)
                        {
                            // path is used only for the migration check; the connection itself is
                            // built from ConnectionString.
                            string path = MIVIRIO.Path.Combine(_path, _file);

                            TryBackupExisting(path);

                            // "Read Only=True;" is appended directly after ConnectionString, so
                            // that string must end with a semicolon for the two settings to stay
                            // separate.
                            _connection = new SQLiteConnection(string.Format("{0}{1}", ConnectionString, (readOnly ? "Read Only=True;" : string.Empty)));

                            _connection.Open();

                            Create();
                        }

                        if (null != _connection)
                        {
                            switch (_connection.State)
                            {
                                case System.Data.ConnectionState.Open:
                                case System.Data.ConnectionState.Connecting:
                                    break;

                                default:
                                    {
                                        _connection.Open();
                                        using (SQLiteCommand command = _connection.CreateCommand())
                                        {
                                            //
                                            // Turn on foreign key constraints.
                                            command.CommandText = "PRAGMA foreign_keys = ON;";
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
                #endregion
            }

            #endregion
        }

        #region Support Method

        /// <summary>
        /// Collect the enabled backup rules for this source and destination.
        /// </summary>
        public static int GetBackupSet(string[] source, string[] destination, out List<string> includedPaths, out List<string> includedFiles, out List<string> excludedPaths, out List<string> excludedFiles)
        {
            // Every static wrapper follows this pattern: lock the shared RulesDB, make sure it is
            // open, then delegate. Calls from different threads therefore run one at a time.
            // Returning from inside the lock block still releases the lock.
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetBackupSet(source, destination, out includedPaths, out includedFiles, out excludedPaths, out excludedFiles);
            }
        }

        public static bool UserHasRules(string user)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.UserHasRules(user);
            }
        }

        public static bool UserHasAnyRules(string user)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.UserHasAnyRules(user);
            }

        }
        /// <summary>
        /// Returns the raw int mask, which is 0 when no enabled category rule with a destination
        /// covers the volume.
        /// </summary>
        public static int GetIncludedCategories(string[] volume)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetIncludedCategories(volume);
            }
        }

        public static DataTable EnabledSourceFileFolderDestinations(string[] volume)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.EnabledSourceFileFolderDestinations(volume);
            }
        }

        public static DataTable Snapshot()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.Snapshot();
            }
        }

        public static void GetActiveUsers(string[] destination, out List<string> categoryUsers, out List<string> filefolderUsers)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.GetActiveUsers(destination, out categoryUsers, out filefolderUsers);
            }
        }

        public static string[] GetCategoryTallyScanPaths(string user, string[] volume)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetCategoryTallyScanPaths(user, volume);
            }
        }

        public static void GetBackupScanPathsAndFiles(string[] volume, out List<string> paths, out List<string> files)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.GetBackupScanPathsAndFiles(volume, out paths, out files);
            }
        }



        public static string[] GetBackupSources(string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetBackupSources(destination);
            }
        }

        public static string GetRetrieveContentsFolder(string user)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetRetrieveContentsFolder(user);
            }
        }

        public static void SetRetrieveContentsFolder(string user, string[] path)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.SetRetrieveContentsFolder(user, path);
            }
        }

        public static void DisableBackup(string[] source, string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.DisableBackup(source, destination);
            }
        }

        public static void StopAllBackupsToDestination(string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.StopAllBackupsToDestination(destination);
            }
        }

        public static void DeleteRules(string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.DeleteRules(destination);
            }
        }
        
        public static string[] GetEnabledFileFolderDestinations()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetEnabledFileFolderDestinations();
            }
        }

        public static string[] GetFileFolderDestinations()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetFileFolderDestinations();
            }
        }



        public static string[] GetDestinationFileFolderSources(string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetDestinationFileFolderSources(destination);
            }
        }

        public static string[] GetUsers()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetUsers();
            }
        }

        /// <summary>
        /// continuousOnly defaults to false, so a call with no argument lists the destinations of
        /// all enabled rules, scheduled or not.
        /// </summary>
        public static string[] GetEnabledBackupDestinations(bool continuousOnly = false)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetEnabledBackupDestinations(continuousOnly);
            }
        }

        /// <summary>
        /// Unlike the other overload, this one always passes true, so destinations reached only
        /// through scheduled rules are left out.
        /// </summary>
        public static string[] GetEnabledBackupDestinations(string[] source)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetEnabledBackupDestinations(source, true);
            }
        }

        public static string[] GetEnabledBackupSources()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetEnabledBackupSources();
            }
        }

        /// <summary>
        /// The stored path is passed through VolumeInfo.PathAsDriveLetter before it is returned. A
        /// session with no mapping passes string.Empty into that call.
        /// </summary>
        public static string GetSessionConfigPath(string[] session)
        {
            lock(Rules)
            {
                Rules.Open();
                return VolumeInfo.PathAsDriveLetter(Rules.GetSessionConfigPath(session));
            }
        }

        /// <summary>
        /// Instance methods like this one neither lock nor open the database; they rely on the
        /// constructor, which has already entered the lock and opened it. The guard keeps the [0]
        /// index in RulesDB from failing on null or empty input, and when either array fails the
        /// guard the call does nothing.
        /// </summary>
        public void SetSessionConfigPath(string[] session, string[] configPath)
        {
            if((null != session) && (0 < session.Length) && (null != configPath) && (0 < configPath.Length))
            {
                Rules.SetSessionConfigPath(session, configPath);
            }
        }

        public void DisableToDestination(string user, string[] source, string[] destination, bool typeCategoryBackup)
        {
            Rules.DisableToDestination(user, source, destination, typeCategoryBackup);
        }

        /// <summary>
        /// Passes straight through. Whether scheduled is written depends on enabled, as set out in
        /// RulesDB.EnableForSourceToDestination.
        /// </summary>
        public void EnableForSourceToDestination(string user, string[] source, string[] destination, bool enabled, bool typeCategoryBackup, bool scheduled)
        {


            Rules.EnableForSourceToDestination(user, source, destination, enabled, typeCategoryBackup, scheduled);
        }

        public static Categories GetCategories(string user, string[] source, string[] destination, out bool HasRules)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetCategories(user, source, destination, out HasRules);
            }
        }

        public static void DisableScheduledBackups()
        {
            lock (Rules)
            {
                Rules.Open();
                Rules.DisableScheduledBackups();
            }
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// The lock is released on return while the reader stays open on the shared connection. The
        /// caller owns the reader and disposes it.
        /// </summary>
        public static IDataReader GetUserRules(string user, string[] source, string[] destination)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetUserRules(user, source, destination);
            }
        }

        public static IDataReader GetUserFileFolderRules(string user)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetUserFileFolderRules(user);
            }
        }

        public static IDataReader GetRuleByID(long ruleID)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetRuleByID(ruleID);
            }
        }

        public static IDataReader GetRules()
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetRules();
            }
        }

        /// <summary>
        /// Like RulesDB.GetUserID, this inserts the user when the name is unknown, so it can write
        /// to the database.
        /// </summary>
        public static long GetUserID(string user)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetUserID(user);
            }
        }


        public static string GetPath(long ID)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetPath(ID);
            }
        }

        /// <summary>
        /// Get-or-insert: a missing path is created and committed before its ID is returned.
        /// </summary>
        public static long GetDirectoryID(string[] path)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.GetDirectoryID(path);
            }
        }

        public static bool IsScheduledByUser(string user,
            string[] source, string[] destination, bool bCategoryBackup)
        {
            lock (Rules)
            {
                Rules.Open();
                return Rules.IsScheduledByUser(user, source, destination, bCategoryBackup);
            }
        }

        public static bool IsScheduled(string[] source, string[] destination)
        {
            lock(Rules)
            {
                Rules.Open();
                return Rules.IsScheduled(source, destination);
            }
        }
        /// <summary>
        /// Opens the database before removing the rule. The lock comes from the instance, which
        /// entered it in the constructor.
        /// </summary>
        public void RemoveRule(string user, string[] sourcePath, string[] destination, string sourceFile, bool isCategoryRule)
        {
            Rules.Open();
            Rules.RemoveRule(user, sourcePath, destination, sourceFile, isCategoryRule);
        }

        /// <summary>
        /// Does not call Open; the constructor has already opened the shared database before any
        /// instance method can run.
        /// </summary>
        public void SetRule(string user, string[] sourcePath, string[] destination, string sourceFile, bool isCategoryRule, bool isInclude, bool isIncludeSubDirectories, bool ignoreBlacklist, int flags, bool isEnabled, bool isScheduled)
        {
            Rules.SetRule(user, sourcePath, destination, sourceFile, isCategoryRule, isInclude, isIncludeSubDirectories, ignoreBlacklist, flags, isEnabled, isScheduled);
        }
        #endregion
        /// <summary>
        /// Enters the Monitor on the shared RulesDB and keeps it until Dispose, so an instance
        /// gives its thread exclusive use across several calls, such as BeginTransaction, several
        /// SetRule calls, then CommitTransaction. If Open throws, the lock is released before the
        /// exception is rethrown, because no Dispose will follow.
        /// </summary>
        public RulesManifest()
        {
            Monitor.Enter(Rules);
            try
            {
                Rules.Open();
            }
            catch
            {
                Monitor.Exit(Rules);
                throw;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the lock taken in the constructor. Dispose must be called once, on the thread
        /// that created the instance; Monitor.Exit throws SynchronizationLockException when the
        /// calling thread does not hold the lock.
        /// </summary>
        public void Dispose()
        {
            Monitor.Exit(Rules);
        }

        #endregion

        /// <summary>
        /// The transaction calls forward to the base class without taking the lock, relying on the
        /// instance's hold. The cached rule commands keep whichever Transaction was current when
        /// each was built.
        /// </summary>
        public void BeginTransaction()
        {
            Rules.BeginTransaction();
        }

        public void CommitTransaction()
        {
            Rules.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            Rules.RollbackTransaction();
        }

        #region Static Variables

        /// <summary>
        /// One RulesDB for the whole process, created when RulesManifest is first used. Its file is
        /// BackupRules.db3 in the folder from SpecialFolderPath.AppDataPath, passed through
        /// PathAsDriveLetter. It is also the object every lock in this class uses.
        /// </summary>
        private static readonly Hidden.RulesDB Rules = new Hidden.RulesDB(System.IO.Path.Combine(MIVIRIO.VolumeInfo.PathAsDriveLetter(MIVIRIO.SpecialFolderPath.AppDataPath()), "BackupRules.db3"));

        #endregion
    }
}

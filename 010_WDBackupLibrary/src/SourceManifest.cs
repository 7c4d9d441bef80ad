/*
 * Keeps one SQLite manifest per backup source: a tree of source directories and their files, which
 * destinations hold each file, which files wait on a shadow copy or carry an error, per-category
 * size statistics, and journal state (JournalID, NextUSN, rescan) per directory and destination.
 * Each static entry point, directly or through another one, creates a SourceManifest. Its
 * constructor locks the BackupManifest for that source through the SourceManifestManager
 * singleton, the entry point calls one or a few BackupManifest methods, and Dispose unlocks it, so
 * calls on the same source from different threads run one at a time. BackupManifest prepares its
 * SQLite commands on first use and caches them in fields. Most writes are upserts: an INSERT OR
 * IGNORE whose zero row count triggers a matching UPDATE. Directory paths are stored one level per
 * row, each name ending in one separator and linked to its parent row, with -1 as the parent of a
 * top level.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using WDUtilities;
using ValbeTro;
using ValteFen.Functions;
using System.Configuration;
using MIVIRIO;

namespace WDBackupLibrary
{
    /// <summary>
    /// Wraps one locked BackupManifest for the lifetime of an instance. Only the private
    /// constructor creates instances, from the static methods below. Each use sits in a using
    /// block, so Dispose releases the manifest's lock even when the manifest call throws.
    /// </summary>
    public class SourceManifest : System.IDisposable
    {
        /// <summary>
        /// Nested classes have private accessibility by default, so BackupManifest and
        /// SourceManifestManager can only be reached through SourceManifest, even though they are
        /// declared internal.
        /// </summary>
        class Hidden
        {
            #region ManifestDB

            /// <summary>
            /// Holds the SQL for one source's manifest file on top of the ManifestDB base class,
            /// which supplies the connection, Transaction, Add, the parameter helpers, the
            /// transaction counting and the directory commands such as _commandDirectoryIDSelect.
            /// Its methods take no locks of their own. In this file an instance is reached only
            /// through SourceManifestManager.Lock, which holds the instance's monitor while a
            /// SourceManifest uses it.
            /// </summary>
            internal class BackupManifest : ManifestDB
            {
                /// <summary>
                /// The manifest path is handed to the base class as-is. The constructor itself only
                /// works out the batch size that MaxTransactionCount later reports.
                /// </summary>
                public BackupManifest(string manifestPath)
                    : base(manifestPath)
                {
                    try
                    {
                        // A missing key gives TryParse a null string, which fails and selects 500.
                        // So do text such as "abc", negative numbers and values above
                        // uint.MaxValue.
                        if (!uint.TryParse(ConfigurationManager.AppSettings["TransactionCount"], out _transactionCount))
                        {
                            _transactionCount = 500;
                        }
                    }
                    catch
                    {
                        // Reading AppSettings can throw when the configuration file is malformed.
                        // That case also falls back to 500 instead of failing construction.
                        _transactionCount = 500;
                    }
                    // The configured value is a floor-clamped batch size: "200" becomes 500, while
                    // "2000" stays 2000. MaxTransactionCount therefore never reports less than
                    // 500.
                    _transactionCount = Math.Max(500, _transactionCount);
                }

                /// <summary>
                /// Creates the three directory commands as well as the two the file insert uses, so
                /// one first call leaves the whole set cached. It always inserts a new Files row
                /// and returns its identity, or -1 when the identity query gives nothing. It does
                /// not look the file up first; callers in this file call GetFileID beforehand when
                /// they need find-or-create.
                /// </summary>
                public long InsertFile(long pathID, string file)
                {
                    // check for a lack of insert commands
                    if (null == _commandDirectoryIDSelect)
                    {
                        _commandDirectoryIDSelect = PrepareDirectoryIDSelectCommand();
                    }
                    if (null == _commandDirectoryInsert)
                    {
                        _commandDirectoryInsert = PrepareDirectoryInsertCommand();
                    }
                    if (null == _commandIdentity)
                    {
                        _commandIdentity = PrepareIdentityCommand();
                    }
                    if (null == _commandFileInsert)
                    {
                        _commandFileInsert = PrepareFileInsertCommand();
                    }
                    return InsertFile(_commandDirectoryIDSelect, _commandDirectoryInsert, _commandIdentity, _commandFileInsert, pathID, file);
                }

                /// <summary>
                /// Walks the tokens from the top down. Each level is looked up by its name and the
                /// ID found for the level above it, starting from parent -1. It returns the ID of
                /// the deepest level, or -1 as soon as a level is missing. Example on Windows:
                /// {"C:\\", "Users"} looks up "C:\\" with parent -1 (say ID 5), then "Users\\" with
                /// parent 5 (say ID 9), and returns 9.
                /// </summary>
                protected long GetDirectoryID(SQLiteCommand commandSelect, string[] tokens)
                {
                    // -1 is both the parent ID stored for top-level rows and the "not found"
                    // result. A null array, an empty array, or tokens that are all skipped
                    // therefore return -1.
                    long ID = -1;
                    if (null != tokens && 0 != tokens.Length)
                    {
                        int nCount = tokens.Length;
                        for (int i = 0; i < nCount; i++)
                        {
                            // Trailing slashes are stripped and one separator is added back. "a",
                            // "a\" and "a/" therefore all map to the same row. Tokens that are
                            // empty after trimming are skipped and do not add a level.
                            string token = tokens[i].TrimEnd('\\', '/');
                            // On Linux the first token of an absolute path is its root, which is empty; it is
                            // kept as the level "/", so a stored path starts at the root.
                            if (!string.IsNullOrEmpty(token) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                            {
                                // Example: "Users/" and "Users" both become "Users\\" on Windows,
                                // and "C:\\" becomes "C:" and then "C:\\" again.
                                string path = token + System.IO.Path.DirectorySeparatorChar;
                                commandSelect.Parameters["@Name"].Value = path;
                                commandSelect.Parameters["@ParentID"].Value = ID;
                                object value = commandSelect.ExecuteScalar();
                                // ExecuteScalar returns null when no row matches and DBNull when
                                // the selected column is NULL. Both count as a missing level.
                                if (null != value && typeof(DBNull) != value.GetType())
                                {
                                    ID = Convert.ToInt64(value);
                                }
                                else
                                {
                                    // Returning early means a partly known path, such as an
                                    // existing "C:\\" with an unknown "Data\\" under it, yields -1
                                    // rather than the ID of the deepest level that was found.
                                    return -1;
                                }
                            }
                        }
                    }
                    return ID;
                }

                /// <summary>
                /// Prepares the shared directory select command on first use and delegates to the
                /// walk above. An empty array reaches the protected overload, which returns -1.
                /// </summary>
                public long GetDirectoryID(string[] tokens)
                {
                    long ID = -1;
                    if (null != tokens || 0 != tokens.Length)
                    {
                        if (null == _commandDirectoryIDSelect)
                        {
                            _commandDirectoryIDSelect = PrepareDirectoryIDSelectCommand();
                        }
                        ID = GetDirectoryID(_commandDirectoryIDSelect, tokens);
                    }
                    return ID;
                }

                /// <summary>
                /// Find-or-create for a directory path. It prepares the select, insert and identity
                /// commands on first use and returns the ID of the deepest level, creating any
                /// missing levels on the way down.
                /// </summary>
                public long InsertDirectory(string[] tokens)
                {
                    if (null == _commandDirectoryIDSelect)
                    {
                        _commandDirectoryIDSelect = PrepareDirectoryIDSelectCommand();
                    }
                    if (null == _commandDirectoryInsert)
                    {
                        _commandDirectoryInsert = PrepareDirectoryInsertCommand();
                    }
                    if (null == _commandIdentity)
                    {
                        _commandIdentity = PrepareIdentityCommand();
                    }
                    return InsertDirectory(_commandDirectoryIDSelect, _commandDirectoryInsert, _commandIdentity, tokens);
                }

                /// <summary>
                /// Same walk as GetDirectoryID, but a missing level is inserted under the current
                /// parent, and the identity of the new row becomes the parent of the next level.
                /// Example: with "C:\\" (5) and "Data\\" (9) present, {"C:\\", "Data", "New"}
                /// inserts "New\\" with parent 9 and returns its new ID, say 12. Existing levels
                /// are reused, so calling it twice with the same tokens creates nothing the second
                /// time.
                /// </summary>
                protected long InsertDirectory(SQLiteCommand commandSelect, SQLiteCommand commandInsert, SQLiteCommand commandIdentity, string[] tokens)
                {
                    long ID = -1;
                    if (null != tokens || 0 != tokens.Length)
                    {
                        int nCount = tokens.Length;
                        for (int i = 0; i < nCount; i++)
                        {
                            // Trimming and the added separator match GetDirectoryID exactly, so a
                            // path inserted here is found again by the lookup.
                            string token = tokens[i].TrimEnd('\\', '/');
                            // On Linux the first token of an absolute path is its root, which is empty; it is
                            // kept as the level "/", so a stored path starts at the root.
                            if (!string.IsNullOrEmpty(token) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                            {
                                string path = token + System.IO.Path.DirectorySeparatorChar;
                                commandSelect.Parameters["@Name"].Value = path;
                                commandSelect.Parameters["@ParentID"].Value = ID;
                                object value = commandSelect.ExecuteScalar();
                                if (null != value && typeof(DBNull) != value.GetType())
                                {
                                    ID = Convert.ToInt64(value);
                                }
                                else
                                {
                                    commandInsert.Parameters["@Name"].Value = path;
                                    commandInsert.Parameters["@ParentID"].Value = ID;
                                    commandInsert.ExecuteNonQuery();
                                    // Each inserted directory level counts as one write toward the
                                    // MaxTransactionCount batch. Levels that already exist do not
                                    // count.
                                    IncrementTransactionCount();
                                    // The identity command is read right after the insert on the
                                    // same connection, so it yields the ID of the row just added.
                                    // That ID becomes the parent for the next token.
                                    value = commandIdentity.ExecuteScalar();
                                    if (null != value && typeof(DBNull) != value.GetType())
                                    {
                                        ID = Convert.ToInt64(value);
                                    }
                                }
                            }
                        }
                    }
                    return ID;
                }

                public override long GetFileID(long DirectoryID, string file)
                {
                    return base.GetFileID(DirectoryID, file);
                }

                /// <summary>
                /// Returns only the FileName column of the file row, not its directory. It returns
                /// null for ID -1 and for an ID with no row, and the command is prepared on first
                /// use.
                /// </summary>
                public string GetFile(long ID)
                {
                    if (null == _commandFileSelect)
                    {
                        _commandFileSelect = PrepareFileSelectCommand();
                    }
                    if (-1 != ID)
                    {
                        _commandFileSelect.Parameters["@ID"].Value = ID;
                        // SingleRow behavior is enough because FileID selects at most one row.
                        using (SQLiteDataReader dataReader = _commandFileSelect.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (dataReader.Read())
                            {
                                return dataReader.GetString(0);
                            }
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Records that a file has been copied to a destination: its size and last write
                /// time are stored in FileDestinations for the (fileID, destinationID) pair. When
                /// deleteShadowCopy is true, it also clears the pair's ShadowCopyFiles and
                /// ErrorFiles rows, because the copy is now done. The whole call counts as one
                /// write toward the transaction batch.
                /// </summary>
                public void SetFileInfoForDestination(long destinationID, long fileID, long bytes, long lastWriteTime, bool deleteShadowCopy)
                {
                    if (null == _commandFileDestinationInsert)
                    {
                        _commandFileDestinationInsert = PrepareFileDestinationInsertCommand();
                    }
                    _commandFileDestinationInsert.Parameters["@FileID"].Value = fileID;
                    _commandFileDestinationInsert.Parameters["@DirectoryID"].Value = destinationID;
                    _commandFileDestinationInsert.Parameters["@Bytes"].Value = bytes;
                    _commandFileDestinationInsert.Parameters["@Modified"].Value = lastWriteTime;
                    // INSERT OR IGNORE reports zero rows when it hits an existing row, so an
                    // update is needed then. Only that UPDATE path sets Copied to
                    // CURRENT_TIMESTAMP; a freshly inserted row gets whatever the schema gives
                    // Copied.
                    if (0 == _commandFileDestinationInsert.ExecuteNonQuery())
                    {
                        if (null == _commandFileDestinationUpdate)
                        {
                            _commandFileDestinationUpdate = PrepareFileDestinationUpdateCommand();
                        }
                        _commandFileDestinationUpdate.Parameters["@FileID"].Value = fileID;
                        _commandFileDestinationUpdate.Parameters["@DirectoryID"].Value = destinationID;
                        _commandFileDestinationUpdate.Parameters["@Bytes"].Value = bytes;
                        _commandFileDestinationUpdate.Parameters["@Modified"].Value = lastWriteTime;
                        _commandFileDestinationUpdate.ExecuteNonQuery();
                    }
                    // With deleteShadowCopy false, the shadow-copy and error rows for the pair
                    // stay in place, even though the copy has been recorded.
                    if (deleteShadowCopy)
                    {
                        if (null == _commandShadowCopyDelete)
                        {
                            _commandShadowCopyDelete = PrepareShadowCopyDeleteCommand();
                        }
                        _commandShadowCopyDelete.Parameters["@FileID"].Value = fileID;
                        _commandShadowCopyDelete.Parameters["@DirectoryID"].Value = destinationID;
                        // The ShadowCopyFiles row is deleted here and again by the clear-retry
                        // command below. The second delete then removes nothing, and the
                        // ErrorFiles delete does the rest.
                        _commandShadowCopyDelete.ExecuteNonQuery();

                        // A recorded copy also ends the pending (or failed) state that ErrorFiles
                        // holds for the file.
                        if (null == _commandClearFileRetry)
                        {
                            _commandClearFileRetry = PrepareClearFileRetryCommand();
                        }
                        _commandClearFileRetry.Parameters["@FileID"].Value = fileID;
                        _commandClearFileRetry.Parameters["@DirectoryID"].Value = destinationID;
                        _commandClearFileRetry.ExecuteNonQuery();
                    }

                    IncrementTransactionCount();
                }

                /// <summary>
                /// Upserts an ErrorFiles row for the pair with the latest size and HRESULT.
                /// Repeated failures overwrite Bytes and HRESULT but leave any other column of the
                /// existing row as it was.
                /// </summary>
                public void SetFileErrorForDestination(long destinationID, long fileID, long bytes, int hr)
                {
                    // -1 is the "not found" value of GetFileID and InsertFile. Such a call writes
                    // nothing and does not touch the transaction count.
                    if (fileID == -1)
                    {
                        return;
                    }
                    if (null == _commandErrorInsert)
                    {
                        _commandErrorInsert = PrepareErrorInsertCommand();
                    }
                    _commandErrorInsert.Parameters["@FileID"].Value = fileID;
                    _commandErrorInsert.Parameters["@DirectoryID"].Value = destinationID;
                    _commandErrorInsert.Parameters["@Bytes"].Value = bytes;
                    _commandErrorInsert.Parameters["@HRESULT"].Value = hr;
                    if (0 == _commandErrorInsert.ExecuteNonQuery())
                    {
                        if (null == _commandErrorUpdate)
                        {
                            _commandErrorUpdate = PrepareErrorUpdateCommand();
                        }
                        _commandErrorUpdate.Parameters["@FileID"].Value = fileID;
                        _commandErrorUpdate.Parameters["@DirectoryID"].Value = destinationID;
                        _commandErrorUpdate.Parameters["@Bytes"].Value = bytes;
                        _commandErrorUpdate.Parameters["@HRESULT"].Value = hr;
                        _commandErrorUpdate.ExecuteNonQuery();
                    }
                    IncrementTransactionCount();
                }

                /// <summary>
                /// Marks a file as needing a shadow-copy pass for a destination. InitialBackup is
                /// set when the file is not yet at the destination, and in that case the file also
                /// gets an ErrorFiles row carrying hr. Example: fileExistsAtDestination false
                /// stores InitialBackup 1 plus an error row; true stores InitialBackup 0 and leaves
                /// ErrorFiles alone. Unlike SetFileErrorForDestination, it does not skip fileID -1.
                /// </summary>
                public void SetShadowCopyForDestination(long fileID, long bytes, long destinationID, bool fileExistsAtDestination, int hr)
                {
                    if (null == _commandShadowCopyInsert)
                    {
                        _commandShadowCopyInsert = PrepareShadowCopyInsertCommand();
                    }
                    _commandShadowCopyInsert.Parameters["@FileID"].Value = fileID;
                    _commandShadowCopyInsert.Parameters["@DirectoryID"].Value = destinationID;
                    _commandShadowCopyInsert.Parameters["@InitialBackup"].Value = !fileExistsAtDestination;
                    // Same upsert pattern as the other writers: an ignored insert is followed by
                    // an UPDATE that overwrites only InitialBackup.
                    if (0 == _commandShadowCopyInsert.ExecuteNonQuery())
                    {
                        if (null == _commandShadowCopyUpdate)
                        {
                            _commandShadowCopyUpdate = PrepareShadowCopyUpdateCommand();
                        }
                        _commandShadowCopyUpdate.Parameters["@FileID"].Value = fileID;
                        _commandShadowCopyUpdate.Parameters["@DirectoryID"].Value = destinationID;
                        _commandShadowCopyUpdate.Parameters["@InitialBackup"].Value = !fileExistsAtDestination;
                        _commandShadowCopyUpdate.ExecuteNonQuery();
                    }
                    // The error row is written with the same insert and update commands that
                    // SetFileErrorForDestination uses, so both paths leave identical rows.
                    if (!fileExistsAtDestination)
                    {
                        // try to add it to the error list.
                        if (null == _commandErrorInsert)
                        {
                            _commandErrorInsert = PrepareErrorInsertCommand();
                        }
                        _commandErrorInsert.Parameters["@FileID"].Value = fileID;
                        _commandErrorInsert.Parameters["@DirectoryID"].Value = destinationID;
                        _commandErrorInsert.Parameters["@Bytes"].Value = bytes;
                        _commandErrorInsert.Parameters["@HRESULT"].Value = hr;
                        if (0 == _commandErrorInsert.ExecuteNonQuery())
                        {
                            if (null == _commandErrorUpdate)
                            {
                                _commandErrorUpdate = PrepareErrorUpdateCommand();
                            }
                            _commandErrorUpdate.Parameters["@FileID"].Value = fileID;
                            _commandErrorUpdate.Parameters["@DirectoryID"].Value = destinationID;
                            _commandErrorUpdate.Parameters["@Bytes"].Value = bytes;
                            _commandErrorUpdate.Parameters["@HRESULT"].Value = hr;
                            _commandErrorUpdate.ExecuteNonQuery();
                        }
                    }
                    // A single increment covers the shadow-copy and error writes, whichever of
                    // them ran.
                    IncrementTransactionCount();
                }

                /// <summary>
                /// Rewrites the HRESULT of every ErrorFiles row for the destination at once,
                /// whatever each row held before. The command is built on the fly, disposed after
                /// use, and is neither bound to Transaction nor counted.
                /// </summary>
                public void SetDiskFullForDestination(long destinationID)
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        // The constant is an unsigned literal, so String.Format writes it into the
                        // SQL text as a positive decimal number. The parameterised writers store
                        // HRESULT through an Int32 parameter instead.
                        command.CommandText = String.Format("UPDATE [ErrorFiles] SET [HRESULT]={0} WHERE [DirectoryID]={1}",
                            0x80070070u,
                            destinationID
                            );
                        command.ExecuteNonQuery();
                    }
                }

                /// <summary>
                /// Removes all state for one file on one destination: its FileFolder and
                /// FileFolderTally statistics, the error and shadow-copy rows, and the
                /// FileDestinations row. The per-category tables such as Document or Picture are
                /// not touched. The batch command is prepared once, bound to Transaction and
                /// registered with Add, like the other cached writers.
                /// </summary>
                public void ClearStatistics(long destinationID, long fileID)
                {
                    if (null == _clearStatistics)
                    {
                        _clearStatistics = _connection.CreateCommand();
                        _clearStatistics.Transaction = Transaction;
                        // One command text holds five DELETE statements sharing the same two
                        // parameters. SQLite runs them in order on each execution.
                        _clearStatistics.CommandText = "DELETE FROM [FileFolder] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID; DELETE FROM [FileFolderTally] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID; DELETE FROM [ErrorFiles] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID; DELETE FROM [ShadowCopyFiles] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID; DELETE FROM [FileDestinations] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID; ";
                        _clearStatistics.Parameters.Add(GetInt64Param("@DirectoryID"));
                        _clearStatistics.Parameters.Add(GetInt64Param("@FileID"));
                        _clearStatistics.Prepare();
                        Add(_clearStatistics);
                    }
                    _clearStatistics.Parameters["@DirectoryID"].Value = destinationID;
                    _clearStatistics.Parameters["@FileID"].Value = fileID;
                    _clearStatistics.ExecuteNonQuery();
                    IncrementTransactionCount();
                }

                /// <summary>
                /// Forgets a whole destination: every ErrorFiles, ShadowCopyFiles and
                /// FileDestinations row with that DirectoryID, plus the Journal rows whose
                /// DestinationID matches. Statistics rows stay.
                /// </summary>
                public void DeleteFileInfoForDestination(long destinationID)
                {
                    if (null == _commandFileDestinationDelete)
                    {
                        _commandFileDestinationDelete = PrepareFileDestinationDeleteCommand();
                    }
                    _commandFileDestinationDelete.Parameters["@DirectoryID"].Value = destinationID;
                    _commandFileDestinationDelete.ExecuteNonQuery();
                    IncrementTransactionCount();
                }

                /// <summary>
                /// Returns the Modified value stored for the file on that destination, or
                /// lastWriteTime when there is none. Example: stored 1000 and passed 2000 returns
                /// 1000. With no row, or with a NULL Modified, such as rows written before the
                /// column was added, it returns 2000.
                /// </summary>
                public long GetFileModifiedDateTimeForDestination(long fileID, long destinationID, long lastWriteTime)
                {
                    long lastModifiedForDestination = lastWriteTime;

                    // Any failure here, including command preparation, falls back to the caller's
                    // lastWriteTime instead of throwing.
                    try
                    {
                        // get lastwrite time for destination is that's available
                        if (null == _commandGetFileModifiedforDestination)
                        {
                            _commandGetFileModifiedforDestination = PrepareGetFileModifiedforDestination();
                        }

                        _commandGetFileModifiedforDestination.Parameters["@FileID"].Value = fileID;
                        _commandGetFileModifiedforDestination.Parameters["@DirectoryID"].Value = destinationID;

                        object oRet = _commandGetFileModifiedforDestination.ExecuteScalar();
                        if (oRet != null && oRet.GetType() != typeof(System.DBNull))
                        {
                            // we got here becaues the file has an entry within the destination table. 
                            // this means fileinfo has previouly been backed up to this destination.
                            // so get modified time since last backup.
                            lastModifiedForDestination = Convert.ToInt64(oRet);
                        }
                    }
                    catch { }

                    return lastModifiedForDestination;
                }

                /// <summary>
                /// Fills a BackupCategoryCounts from the totals tables for one location. The
                /// location is resolved as a single whole-path token. All nine select commands are
                /// prepared on the first call. Only the error totals are built without the user
                /// filter.
                /// </summary>
                public BackupCategoryCounts GetStatistics(string user, string location, string locationTally)
                {
                    BackupCategoryCounts counts = new BackupCategoryCounts();

                    if (null == _commandSelectFileFolderTotals)
                    {
                        _commandSelectFileFolderTotals = PrepareSelectTotalsCommand(true, "FileFolderTotals");
                    }
                    if (null == _commandSelectFileFolderTallyTotals)
                    {
                        _commandSelectFileFolderTallyTotals = PrepareSelectTotalsCommand(true, "FileFolderTallyTotals");
                    }
                    if (null == _commandSelectDocumentTotals)
                    {
                        _commandSelectDocumentTotals = PrepareSelectTotalsCommand(true, "DocumentTotals");
                    }
                    if (null == _commandSelectMailTotals)
                    {
                        _commandSelectMailTotals = PrepareSelectTotalsCommand(true, "MailTotals");
                    }
                    if (null == _commandSelectMovieTotals)
                    {
                        _commandSelectMovieTotals = PrepareSelectTotalsCommand(true, "MovieTotals");
                    }
                    if (null == _commandSelectMusicTotals)
                    {
                        _commandSelectMusicTotals = PrepareSelectTotalsCommand(true, "MusicTotals");
                    }
                    if (null == _commandSelectOtherTotals)
                    {
                        _commandSelectOtherTotals = PrepareSelectTotalsCommand(true, "OtherTotals");
                    }
                    if (null == _commandSelectPictureTotals)
                    {
                        _commandSelectPictureTotals = PrepareSelectTotalsCommand(true, "PictureTotals");
                    }
                    if (null == _commandSelectErrorTotals)
                    {
                        _commandSelectErrorTotals = PrepareSelectTotalsCommand(false, "ErrorTotals");
                    }

                    // Exactly one of the two FileFolder branches runs: the plain totals for
                    // location when locationTally is null or empty, otherwise the tally totals
                    // keyed by locationTally.
                    if (string.IsNullOrEmpty(locationTally))
                    {
                        counts.FileFolderCount = GetStatistics(_commandSelectFileFolderTotals, user, location);
                    }
                    if (!string.IsNullOrEmpty(locationTally))
                    {
                        // select the tallied items
                        counts.FileFolderCount = GetStatistics(_commandSelectFileFolderTallyTotals, user, locationTally);
                    }
                    // These six counts and the error count always use location, even when
                    // locationTally is set.
                    counts.DocumentCount = GetStatistics(_commandSelectDocumentTotals, user, location);
                    counts.MailCount = GetStatistics(_commandSelectMailTotals, user, location);
                    counts.MovieCount = GetStatistics(_commandSelectMovieTotals, user, location);
                    counts.MusicCount = GetStatistics(_commandSelectMusicTotals, user, location);
                    counts.OtherCount = GetStatistics(_commandSelectOtherTotals, user, location);
                    counts.PictureCount = GetStatistics(_commandSelectPictureTotals, user, location);
                    counts.ErrorCount = GetStatistics(_commandSelectErrorTotals, user, location);


                    return counts;
                }

                /// <summary>
                /// Reads the per-user category tallies and returns true only when a
                /// UserCategoryTally row exists. Every out value is zeroed first, so a false result
                /// still leaves defined zeros.
                /// </summary>
                public bool GetCategoryTotals(string user, out long documentFiles, out long documentBytes, out long mailFiles, out long mailBytes,
    out long movieFiles, out long movieBytes, out long musicFiles, out long musicBytes, out long otherFiles, out long otherBytes,
    out long pictureFiles, out long pictureBytes)
                {
                    bool retVal = false;

                    documentFiles = 0;
                    documentBytes = 0;
                    mailFiles = 0;
                    mailBytes = 0;
                    movieFiles = 0;
                    movieBytes = 0;
                    musicFiles = 0;
                    musicBytes = 0;
                    otherFiles = 0;
                    otherBytes = 0;
                    pictureFiles = 0;
                    pictureBytes = 0;

                    // GetUserID inserts the user into Users when it is not there yet, so this read
                    // can add a Users row as a side effect.
                    long userid = GetUserID(user);

                    using (SQLiteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT DocumentFiles, DocumentBytes, MailFiles, MailBytes, MovieFiles, MovieBytes, MusicFiles, MusicBytes, OtherFiles, OtherBytes, PictureFiles, PictureBytes FROM UserCategoryTally WHERE (UserID = @UserID)";

                        cmd.Parameters.AddWithValue("@UserID", userid);
                        using (IDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                retVal = true;

                                documentFiles = reader.GetInt64(0);
                                documentBytes = reader.GetInt64(1);
                                mailFiles = reader.GetInt64(2);
                                mailBytes = reader.GetInt64(3);
                                movieFiles = reader.GetInt64(4);
                                movieBytes = reader.GetInt64(5);
                                musicFiles = reader.GetInt64(6);
                                musicBytes = reader.GetInt64(7);
                                otherFiles = reader.GetInt64(8);
                                otherBytes = reader.GetInt64(9);
                                pictureFiles = reader.GetInt64(10);
                                pictureBytes = reader.GetInt64(11);
                            }
                        }

                    }

                    return retVal;
                }

                /// <summary>
                /// Upserts one user's twelve category totals, replacing any earlier values rather
                /// than adding to them.
                /// </summary>
                public void SetCategoryTotals(string user, long documentFiles, long documentBytes, long mailFiles, long mailBytes,
    long movieFiles, long movieBytes, long musicFiles, long musicBytes, long otherFiles, long otherBytes,
    long pictureFiles, long pictureBytes)
                {
                    long userid = GetUserID(user);

                    using (SQLiteCommand cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT OR IGNORE INTO [UserCategoryTally] ( UserID,  DocumentFiles,  DocumentBytes,  MailFiles,  MailBytes,  MovieFiles,  MovieBytes,  MusicFiles,  MusicBytes,  OtherFiles,  OtherBytes,  PictureFiles,  PictureBytes)  " +
"VALUES (@UserID, @DocumentFiles, @DocumentBytes, @MailFiles, @MailBytes, @MovieFiles, @MovieBytes, @MusicFiles, @MusicBytes, @OtherFiles, @OtherBytes, @PictureFiles, @PictureBytes)";

                        cmd.Parameters.AddWithValue("@UserID", userid);
                        cmd.Parameters.AddWithValue("@DocumentFiles", documentFiles);
                        cmd.Parameters.AddWithValue("@DocumentBytes", documentBytes);
                        cmd.Parameters.AddWithValue("@MailFiles", mailFiles);
                        cmd.Parameters.AddWithValue("@MailBytes", mailBytes);
                        cmd.Parameters.AddWithValue("@MovieFiles", movieFiles);
                        cmd.Parameters.AddWithValue("@MovieBytes", movieBytes);

                        cmd.Parameters.AddWithValue("@MusicFiles", musicFiles);
                        cmd.Parameters.AddWithValue("@MusicBytes", musicBytes);
                        cmd.Parameters.AddWithValue("@OtherFiles", otherFiles);
                        cmd.Parameters.AddWithValue("@OtherBytes", otherBytes);
                        cmd.Parameters.AddWithValue("@PictureFiles", pictureFiles);
                        cmd.Parameters.AddWithValue("@PictureBytes", pictureBytes);

                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            // Swapping only CommandText keeps the parameter collection already
                            // bound above, so the UPDATE reuses the same values without adding
                            // them again.
                            cmd.CommandText = "UPDATE [UserCategoryTally] SET DocumentFiles=@DocumentFiles, DocumentBytes=@DocumentBytes, MailFiles=@MailFiles, MailBytes=@MailBytes, MovieFiles=@MovieFiles, MovieBytes=@MovieBytes, MusicFiles=@MusicFiles, MusicBytes=@MusicBytes, OtherFiles=@OtherFiles, OtherBytes=@OtherBytes, PictureFiles=@PictureFiles, PictureBytes=@PictureBytes WHERE (UserID = @UserID)";

                            cmd.ExecuteNonQuery();
                        }

                    }
                }

                /// <summary>
                /// Reads the file count and byte total from BackupTotals for a destination given as
                /// one whole-path token. An unknown path returns the counts as constructed, without
                /// running the query.
                /// </summary>
                public BackupCounts GetBackupCounts(string location)
                {
                    BackupCounts counts = new BackupCounts();
                    long directoryID = GetDirectoryID(new string[] { location });
                    if (-1 != directoryID)
                    {
                        if (null == _commandSelectBackupCounts)
                        {
                            _commandSelectBackupCounts = PrepareSelectTotalsCommand(false, "BackupTotals");
                        }
                        _commandSelectBackupCounts.Parameters["@DirectoryID"].Value = directoryID;
                        // The BackupTotals select text has no UserID filter. The parameter is
                        // still set because PrepareSelectTotalsCommand always adds it.
                        _commandSelectBackupCounts.Parameters["@UserID"].Value = -1;
                        using (SQLiteDataReader reader = _commandSelectBackupCounts.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (reader.Read())
                            {
                                counts.Files = reader.GetInt64(0);
                                counts.Bytes = reader.GetInt64(1);
                            }
                        }
                    }
                    return counts;
                }

                /// <summary>
                /// Stores a Categories mask for a known destination directory. An unknown path
                /// writes nothing.
                /// </summary>
                public void SetTallied(string destination, uint dwCategories)
                {
                    long directoryID = GetDirectoryID(new string[] { destination });
                    if (-1 != directoryID)
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            // Both statements run on every call. A new row is inserted with the
                            // mask, and the UPDATE then sets the same value, so an existing row
                            // always ends up with the latest mask.
                            command.CommandText = "INSERT OR IGNORE INTO [DestinationTally] ([DirectoryID], [Categories]) VALUES (@DestinationID, @Categories); UPDATE [DestinationTally] SET [Categories] = @Categories WHERE (DirectoryID = @DestinationID);";
                            command.Parameters.AddWithValue("@DestinationID", directoryID);
                            command.Parameters.AddWithValue("@Categories", dwCategories);
                            command.ExecuteNonQuery();
                        }
                    }
                }


                /// <summary>
                /// Returns true when the file has a FileDestinations row for the destination, which
                /// means it has been recorded as copied there at least once.
                /// </summary>
                public bool FileDestinationExists(long destinationID, long fileID)
                {
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) AS Expr1 FROM FileDestinations WHERE (FileID = @FileID) AND (DirectoryID = @DestinationID)";
                        command.Parameters.AddWithValue("@FileID", fileID);
                        command.Parameters.AddWithValue("@DestinationID", destinationID);
                        object value = command.ExecuteScalar();
                        if (null != value && typeof(DBNull) != value.GetType())
                        {
                            return Convert.ToUInt32(value) != 0;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Returns the stored Categories mask, or 0 when the destination path or its
                /// DestinationTally row is unknown. Callers cannot tell those cases from a stored
                /// mask of 0.
                /// </summary>
                public uint GetTallied(string destination)
                {
                    long directoryID = GetDirectoryID(new string[] { destination });
                    if (-1 != directoryID)
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            command.CommandText = "SELECT Categories FROM DestinationTally WHERE DirectoryID = @DestinationID";
                            command.Parameters.AddWithValue("@DestinationID", directoryID);
                            object value = command.ExecuteScalar();
                            if (null != value && typeof(DBNull) != value.GetType())
                            {
                                return Convert.ToUInt32(value);
                            }
                        }
                    }
                    return 0;
                }

                /// <summary>
                /// Appends the IDs of files with errors on a destination to table, creating it when
                /// null; the caller sees the new table through the ref argument. Each row also
                /// carries the caller's sourceID, so one table can collect errors from several
                /// sources.
                /// </summary>
                public void GetErrors(string destination, ref DataTable table, long sourceID)
                {
                    if (null == table)
                    {
                        table = new DataTable();
                    }
                    long ID = GetDirectoryID(new string[] { destination });
                    if (-1 != ID)
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            // sourceID is written inside quotes, so the SourceID column comes back
                            // as text. The destination ID is written as a plain number.
                            command.CommandText = String.Format("SELECT '{0}' AS SourceID, FileID FROM ErrorFiles WHERE ErrorFiles.DirectoryID = {1}", sourceID, ID);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                table.BeginLoadData();
                                // Load with OverwriteChanges merges rows by primary key when the
                                // passed table has one. Otherwise repeated calls keep appending.
                                table.Load(reader, LoadOption.OverwriteChanges);
                                table.EndLoadData();
                            }
                        }
                    }
                }

                /// <summary>
                /// Reads name, source directory, size, HRESULT and failure time for a file's error
                /// row. The query filters only on FileID, so when the file has error rows for
                /// several destinations, the first row returned is used. Without a row the item is
                /// returned as constructed.
                /// </summary>
                public BackupErrorItem GetBackupErrorItem(long FileID)
                {
                    BackupErrorItem item = new BackupErrorItem();
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = String.Format("SELECT Files.FileName, Files.DirectoryID, ErrorFiles.Bytes, ErrorFiles.HRESULT, ErrorFiles.[Failed] FROM ErrorFiles INNER JOIN Files ON ErrorFiles.FileID = Files.FileID WHERE ErrorFiles.FileID = {0}", FileID);
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                item.Name = reader.GetString(0);
                                item.DirectoryID = reader.GetInt64(1);
                                item.Bytes = reader.GetInt64(2);
                                item.HResult = reader.GetInt32(3);
                                // Failed is read as a DateTime and converted to a UTC file time,
                                // the same long format the other time values in this manifest use.
                                item.Failed = reader.GetDateTime(4).ToFileTimeUtc();
                            }
                        }
                    }
                    return item;
                }

                /// <summary>
                /// Returns the source DirectoryID and FileName of every file with an error on the
                /// destination, loaded into a new table. The prepared select is cached after the
                /// first call.
                /// </summary>
                public DataTable GetErrorFileReader(long destinationID)
                {
                    if (null == _commandGetErrorFiles)
                    {
                        _commandGetErrorFiles = PrepareGetErrorFilesCommand();
                    }
                    _commandGetErrorFiles.Parameters["@DirectoryID"].Value = destinationID;
                    DataTable table = new DataTable();
                    using (IDataReader reader = _commandGetErrorFiles.ExecuteReader())
                    {
                        table.BeginLoadData();
                        table.Load(reader, LoadOption.OverwriteChanges);
                        table.EndLoadData();
                    }
                    return table;
                }

                /// <summary>
                /// Counts ShadowCopyFiles rows for the destination. With bInitial only rows marked
                /// InitialBackup are counted, meaning files not yet present at the destination.
                /// </summary>
                public bool HasShadowCopyFiles(long destinationID, bool bInitial)
                {
                    // test that we actually have shadow copy files to restore
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = (bInitial) ? String.Format("SELECT COUNT(*) AS Expr1 FROM ShadowCopyFiles WHERE (InitialBackup = 1) AND (DirectoryID = {0})", destinationID) : String.Format("SELECT COUNT(*) AS Expr1 FROM ShadowCopyFiles WHERE (DirectoryID = {0})", destinationID);
                        object value = command.ExecuteScalar();
                        if (null != value && typeof(DBNull) != value.GetType())
                        {
                            return Convert.ToInt64(value) > 0;
                        }
                    }

                    return false;
                }


                /// <summary>
                /// Returns the files listed in tableName under one of the two directory IDs but not
                /// under the other, in both directions, with each file's source DirectoryID.
                /// Example with ErrorFiles holding file 7 under ID 3 and file 8 under ID 4,
                /// sourceID 3 and destinationID 4: the first pass yields 8, the second yields 7.
                /// </summary>
                public DataTable GetDiffFileReader(long sourceID, long destinationID, string tableName)
                {
                    // pass in the table to diff, either Error or Shadowcopy.
                    DataTable table = new DataTable();
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        // tableName is placed into the SQL text in three spots, so it must name a
                        // table with FileID and DirectoryID columns. The outer row is filtered by
                        // @ID2 and the inner exclusion list by @ID1.
                        command.CommandText = String.Format("SELECT {0}.FileID as FileID, Files.DirectoryID AS DirectoryID FROM {0} INNER JOIN Files ON {0}.FileID = Files.FileID WHERE ({0}.FileID NOT IN (SELECT FileID FROM {0} T2 WHERE (DirectoryID = @ID1))) AND ({0}.DirectoryID = @ID2);",
                           tableName);

                        command.Parameters.AddWithValue("@ID1", sourceID);
                        command.Parameters.AddWithValue("@ID2", destinationID);

                        table.BeginLoadData();
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            table.Load(reader, LoadOption.OverwriteChanges);
                        }
                        // Swapping the two IDs for the second run flips the direction of the
                        // difference. Both result sets land in the same table between
                        // BeginLoadData and EndLoadData.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ID1", destinationID);
                        command.Parameters.AddWithValue("@ID2", sourceID);

                        using (IDataReader reader = command.ExecuteReader())
                        {
                            table.Load(reader, LoadOption.OverwriteChanges);
                        }


                        table.EndLoadData();
                    }
                    return table;
                }

                /// <summary>
                /// Prepares both shadow-copy list commands on first use and runs the
                /// InitialBackup-only one when bInitial is true, otherwise the one listing every
                /// row for the destination. Each call returns a new table of source DirectoryID and
                /// FileName.
                /// </summary>
                public DataTable GetShadowCopyFileReader(long destinationID, bool bInitial)
                {
                    if (null == _commandGetShadowCopyFiles)
                    {
                        _commandGetShadowCopyFiles = PrepareGetShadowCopyFilesCommand(true);
                    }
                    if (null == _commandGetShadowCopyFilesAll)
                    {
                        _commandGetShadowCopyFilesAll = PrepareGetShadowCopyFilesCommand(false);
                    }
                    if (bInitial)
                    {
                        _commandGetShadowCopyFiles.Parameters["@DirectoryID"].Value = destinationID;
                        DataTable table = new DataTable();
                        using (IDataReader reader = _commandGetShadowCopyFiles.ExecuteReader())
                        {
                            table.BeginLoadData();
                            table.Load(reader, LoadOption.OverwriteChanges);
                            table.EndLoadData();
                        }
                        return table;
                    }
                    _commandGetShadowCopyFilesAll.Parameters["@DirectoryID"].Value = destinationID;
                    DataTable t = new DataTable();
                    using (IDataReader reader = _commandGetShadowCopyFilesAll.ExecuteReader())
                    {
                        t.BeginLoadData();
                        t.Load(reader, LoadOption.OverwriteChanges);
                        t.EndLoadData();
                    }
                    return t;
                }

                #region SQL Data Access

                // destination files

                #region destination files

                protected SQLiteCommand _commandDirectorySelect;
                /// <summary>
                /// The command fields below are filled lazily by the methods that need them and
                /// cached for reuse. The write commands among them are bound to Transaction and
                /// registered with Add when prepared.
                /// </summary>
                protected SQLiteCommand _commandFileInsert;
                protected SQLiteCommand _commandFileUpdate;
                protected SQLiteCommand _commandFileSelect;
                protected SQLiteCommand _commandFileDestinationInsert;
                protected SQLiteCommand _commandFileDestinationUpdate;
                protected SQLiteCommand _commandFileDestinationDelete;
                protected SQLiteCommand _commandErrorInsert;
                protected SQLiteCommand _commandErrorUpdate;
                protected SQLiteCommand _commandClearFileRetry;
                protected SQLiteCommand _commandShadowCopyInsert;
                protected SQLiteCommand _commandShadowCopyUpdate;
                protected SQLiteCommand _commandShadowCopyDelete;
                protected SQLiteCommand _commandInsertUser;
                protected SQLiteCommand _commandSelectUser;
                protected SQLiteCommand _commandSelectFileOnDestination;

                protected SQLiteCommand _commandSelectBackupCounts;

                protected SQLiteCommand _commandInsertFileFolderTotals;
                protected SQLiteCommand _commandUpdateFileFolderTotals;
                protected SQLiteCommand _commandSelectFileFolderTotals;

                protected SQLiteCommand _commandInsertFileFolderTallyTotals;
                protected SQLiteCommand _commandUpdateFileFolderTallyTotals;
                protected SQLiteCommand _commandSelectFileFolderTallyTotals;


                protected SQLiteCommand _commandInsertDocumentTotals;
                protected SQLiteCommand _commandUpdateDocumentTotals;
                protected SQLiteCommand _commandSelectDocumentTotals;

                protected SQLiteCommand _commandInsertMailTotals;
                protected SQLiteCommand _commandUpdateMailTotals;
                protected SQLiteCommand _commandSelectMailTotals;

                protected SQLiteCommand _commandInsertMovieTotals;
                protected SQLiteCommand _commandUpdateMovieTotals;
                protected SQLiteCommand _commandSelectMovieTotals;

                protected SQLiteCommand _commandInsertMusicTotals;
                protected SQLiteCommand _commandUpdateMusicTotals;
                protected SQLiteCommand _commandSelectMusicTotals;

                protected SQLiteCommand _commandInsertOtherTotals;
                protected SQLiteCommand _commandUpdateOtherTotals;
                protected SQLiteCommand _commandSelectOtherTotals;

                protected SQLiteCommand _commandInsertPictureTotals;
                protected SQLiteCommand _commandUpdatePictureTotals;
                protected SQLiteCommand _commandSelectPictureTotals;

                protected SQLiteCommand _commandSelectErrorTotals;

                protected SQLiteCommand _commandGetLastBackedUpFiles;
                protected SQLiteCommand _commandGetErrorFiles;

                protected SQLiteCommand _commandGetShadowCopyFilesAll;
                protected SQLiteCommand _commandGetShadowCopyFiles;

                protected SQLiteCommand _commandGetFileModifiedforDestination;
                /// <summary>
                /// Batch size read once in the constructor and reported through
                /// MaxTransactionCount; it is never below 500.
                /// </summary>
                private uint _transactionCount;

                /// <summary>
                /// Runs Clear and then drops the cached command references so they are not reused.
                /// Exceptions in that block are swallowed, so base.Dispose always runs.
                /// </summary>
                protected override void Dispose(bool value)
                {
                    try
                    {
                        Clear();
                        _commandDirectorySelect = null;
                        _commandFileInsert = null;
                        _commandFileUpdate = null;
                        _commandFileSelect = null;
                        _commandFileDestinationInsert = null;
                        _commandFileDestinationUpdate = null;
                        _commandFileDestinationDelete = null;
                        _commandErrorInsert = null;
                        _commandErrorUpdate = null;
                        _commandShadowCopyInsert = null;
                        _commandInsertUser = null;
                        _commandSelectUser = null;
                        _commandSelectFileOnDestination = null;

                        _commandSelectBackupCounts = null;

                        _commandInsertFileFolderTotals = null;
                        _commandUpdateFileFolderTotals = null;
                        _commandSelectFileFolderTotals = null;

                        _commandInsertFileFolderTallyTotals = null;
                        _commandUpdateFileFolderTallyTotals = null;
                        _commandSelectFileFolderTallyTotals = null;


                        _commandInsertDocumentTotals = null;
                        _commandUpdateDocumentTotals = null;
                        _commandSelectDocumentTotals = null;

                        _commandInsertMailTotals = null;
                        _commandUpdateMailTotals = null;
                        _commandSelectMailTotals = null;

                        _commandInsertMovieTotals = null;
                        _commandUpdateMovieTotals = null;
                        _commandSelectMovieTotals = null;

                        _commandInsertMusicTotals = null;
                        _commandUpdateMusicTotals = null;
                        _commandSelectMusicTotals = null;

                        _commandInsertOtherTotals = null;
                        _commandUpdateOtherTotals = null;
                        _commandSelectOtherTotals = null;

                        _commandInsertPictureTotals = null;
                        _commandUpdatePictureTotals = null;
                        _commandSelectPictureTotals = null;

                        _commandSelectErrorTotals = null;

                        _commandGetLastBackedUpFiles = null;
                        _commandGetErrorFiles = null;

                        _commandGetShadowCopyFilesAll = null;
                        _commandGetShadowCopyFiles = null;

                        _commandGetFileModifiedforDestination = null;
                    }
                    catch
                    {
                    }

                    base.Dispose(value);
                }

                protected SQLiteCommand PrepareDirectorySelectCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [DirectoryID], [DirectoryName] FROM [Directories] WHERE [DirectoryID] = @ID";
                    command.Parameters.Add(GetInt64Param("@ID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Supplies ManifestDB with the select that finds a file by directory ID and exact
                /// file name. Like the other selects here, it is neither bound to Transaction nor
                /// registered with Add.
                /// </summary>
                protected override SQLiteCommand PrepareFileIDSelectCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [FileID] FROM [Files] WHERE [DirectoryID] = @ID AND [FileName] = @FileName";
                    command.Parameters.Add(GetInt64Param("@ID"));
                    command.Parameters.Add(GetStringParam("@FileName"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Plain INSERT, not INSERT OR IGNORE, so InsertFile adds a row on every call and
                /// relies on the identity query for the new ID.
                /// </summary>
                protected SQLiteCommand PrepareFileInsertCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "INSERT INTO [Files] ([DirectoryID], [FileName]) VALUES (@DirectoryID, @FileName)";
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetStringParam("@FileName"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareFileUpdateCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "UPDATE [Files] SET [DirectoryID] = @DirectoryID, [FileName] = @FileName WHERE [FileID] = @FileID";
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetStringParam("@FileName"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// INSERT OR IGNORE makes the first recorded copy of a pair an insert and every
                /// later one a no-op. The zero row count then sends SetFileInfoForDestination to
                /// the UPDATE below.
                /// </summary>
                protected SQLiteCommand PrepareFileDestinationInsertCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "INSERT OR IGNORE INTO [FileDestinations] ([FileID], [DirectoryID], [Bytes], [Modified]) VALUES (@FileID, @DirectoryID, @Bytes, @Modified)";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Parameters.Add(GetInt64Param("@Modified"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// The UPDATE also stamps Copied with SQLite's CURRENT_TIMESTAMP, which is UTC
                /// text, each time an existing copy is recorded again.
                /// </summary>
                protected SQLiteCommand PrepareFileDestinationUpdateCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "UPDATE [FileDestinations] SET [Bytes] = @Bytes, [Modified] = @Modified, [Copied] = CURRENT_TIMESTAMP WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Parameters.Add(GetInt64Param("@Modified"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// Four statements clear a destination. The Journal table keys the destination by
                /// DestinationID rather than DirectoryID, and all four share the one parameter.
                /// </summary>
                protected SQLiteCommand PrepareFileDestinationDeleteCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "DELETE FROM [ErrorFiles] WHERE [DirectoryID] = @DirectoryID; "
                        + "DELETE FROM [ShadowCopyFiles] WHERE [DirectoryID] = @DirectoryID; "
                        + "DELETE FROM [FileDestinations] WHERE [DirectoryID] = @DirectoryID; "
                        + "DELETE FROM [Journal] WHERE [DestinationID] = @DirectoryID; "
                        ;
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareFileSelectCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [FileName], [DirectoryID] FROM [Files] WHERE [FileID] = @ID";
                    command.Parameters.Add(GetInt64Param("@ID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Error rows are keyed by file and destination. HRESULT uses an Int32 parameter,
                /// while sizes and IDs use Int64.
                /// </summary>
                protected SQLiteCommand PrepareErrorInsertCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "INSERT OR IGNORE INTO [ErrorFiles] ([FileID], [DirectoryID], [Bytes], [HRESULT]) VALUES (@FileID, @DirectoryID, @Bytes, @HRESULT)";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Parameters.Add(GetInt32Param("@HRESULT"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareErrorUpdateCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "UPDATE [ErrorFiles] SET [Bytes] = @Bytes, [HRESULT] = @HRESULT WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Parameters.Add(GetInt32Param("@HRESULT"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareShadowCopyDeleteCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "DELETE FROM [ShadowCopyFiles] WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// InitialBackup is a boolean parameter. An ignored insert for an existing pair is
                /// followed by the UPDATE below, which rewrites only that flag.
                /// </summary>
                protected SQLiteCommand PrepareShadowCopyInsertCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "INSERT OR IGNORE INTO [ShadowCopyFiles] ([FileID], [DirectoryID], [InitialBackup]) VALUES (@FileID, @DirectoryID, @InitialBackup)";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetBoolParam("@InitialBackup"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareShadowCopyUpdateCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "UPDATE [ShadowCopyFiles] SET [InitialBackup] = @InitialBackup WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID";
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetBoolParam("@InitialBackup"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareSelectFileOnDestinationCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT COUNT(1) AS Expr1 FROM Files INNER JOIN FileDestinations ON Files.FileID = FileDestinations.FileID WHERE (Files.FileName = @Name) AND (Files.DirectoryID = @SourceDirectoryID) AND (FileDestinations.DirectoryID = @DestinationDirectoryID)";
                    command.Parameters.Add(GetStringParam("@Name"));
                    command.Parameters.Add(GetInt64Param("@SourceDirectoryID"));
                    command.Parameters.Add(GetInt64Param("@DestinationDirectoryID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Clears both retry markers for one pair in a single execution.
                /// SetFileInfoForDestination runs it after a recorded copy when deleteShadowCopy is
                /// true.
                /// </summary>
                protected SQLiteCommand PrepareClearFileRetryCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "DELETE FROM [ShadowCopyFiles] WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID; "
                        + "DELETE FROM [ErrorFiles] WHERE [FileID] = @FileID AND [DirectoryID] = @DirectoryID; "
                        ;
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// Inserts the Files row under pathID and reads back its identity. The identity is
                /// -1 when the identity query returns nothing. This path does not add to the
                /// transaction count.
                /// </summary>
                protected long InsertFile(
                    SQLiteCommand commandDirectoryIDSelect,
                    SQLiteCommand commandDirectoryInsert,
                    SQLiteCommand commandIdentity,
                    SQLiteCommand commandFileInsert,
                    long pathID,
                    string file)
                {
                    long ID = -1;
                    commandFileInsert.Parameters["@DirectoryID"].Value = pathID;
                    commandFileInsert.Parameters["@FileName"].Value = file;
                    commandFileInsert.ExecuteNonQuery();
                    object value = commandIdentity.ExecuteScalar();
                    if (null != value && typeof(DBNull) != value.GetType())
                    {
                        ID = Convert.ToInt64(value);
                    }
                    return ID;
                }

                /// <summary>
                /// Adds or replaces statistics rows for one file. BackupRules decides which
                /// categories and folder rules include it. For each ID in targets, a row is written
                /// to each matching category table and to FileFolder, and a single FileFolderTally
                /// row is keyed by destinationID. Sizes replace earlier values for the same file
                /// and target, so running it twice for the same file does not double the totals.
                /// </summary>
                public void SetFileStatistics(ValteFen.Factories.ISession session, BackupRules rules, string path, string[] pathTokens, 
                                                string file, ItemAttributes attributes, long size, long fileID, long[] targets, string destination, long destinationID)
                {
                    // 1 - update statistics
                    Categories dwCategories = Categories.None;
                    List<string> categories = null;
                    List<string> folders = null;
                    // The rules return the category bit mask as well as the lists. The lists
                    // decide whether a branch runs, and the mask decides which tables get a row.
                    rules.IsFileIncludedInStatistics(session, path, pathTokens, file, attributes, destination, out dwCategories,
                        out categories, out folders);
                    if (null != categories && 0 != categories.Count)
                    {
                        // Rows are written with user ID -1. The totals queries in GetStatistics
                        // also use -1, so the per-user columns stay unused.
                        long userID = -1;
                        foreach (long target in targets)
                        {
                            // Example: a mask of Documents|Pictures with targets {3} writes (-1,
                            // fileID, 3, size) into Document and into Picture, and nothing into
                            // Mail, Movie, Music or Other.
                            if (0 != (Categories.Documents & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Document", ref _commandInsertDocumentTotals, ref _commandUpdateDocumentTotals);
                            }
                            if (0 != (Categories.Mail & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Mail", ref _commandInsertMailTotals, ref _commandUpdateMailTotals);
                            }
                            if (0 != (Categories.Movies & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Movie", ref _commandInsertMovieTotals, ref _commandUpdateMovieTotals);
                            }
                            if (0 != (Categories.Music & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Music", ref _commandInsertMusicTotals, ref _commandUpdateMusicTotals);
                            }
                            if (0 != (Categories.Other & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Other", ref _commandInsertOtherTotals, ref _commandUpdateOtherTotals);
                            }
                            if (0 != (Categories.Pictures & dwCategories))
                            {
                                SetStatistics(userID, fileID, target, size, "Picture", ref _commandInsertPictureTotals, ref _commandUpdatePictureTotals);
                            }
                        }
                    }
                    // The folder branch runs independently of the category branch, so one file can
                    // feed both kinds of statistics.
                    if (null != folders && 0 != folders.Count)
                    {
                        long userID = -1;
                        foreach (long target in targets)
                        {
                            SetStatistics(userID, fileID, target, size, "FileFolder", ref _commandInsertFileFolderTotals, ref _commandUpdateFileFolderTotals);
                        }
                        // The tally row is written once, outside the loop, and always uses
                        // destinationID whatever targets holds.
                        SetStatistics(userID, fileID, destinationID, size, "FileFolderTally", ref _commandInsertFileFolderTallyTotals, ref _commandUpdateFileFolderTallyTotals);
                    }
                }

                /// <summary>
                /// INSERT OR IGNORE lets GetUserID register a user blindly; a name that is already
                /// present leaves the table unchanged.
                /// </summary>
                protected SQLiteCommand PrepareInsertUserCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "INSERT OR IGNORE INTO [Users] ([UserName]) VALUES (@Name)";
                    command.Parameters.Add(GetStringParam("@Name"));
                    command.Prepare();
                    return command;
                }

                protected SQLiteCommand PrepareSelectUserCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [UserID] FROM [Users] WHERE ([UserName]= @Name)";
                    command.Parameters.Add(GetStringParam("@Name"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// table is placed inside brackets in the SQL text. In this file it is always one
                /// of the fixed names passed from SetFileStatistics. Each call prepares a separate
                /// command, which SetStatistics caches per table through its ref fields.
                /// </summary>
                protected SQLiteCommand PrepareInsertStatisticsCommand(string table)
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = String.Format("INSERT OR IGNORE INTO [{0}] ([UserID], [FileID], [DirectoryID], [Bytes]) VALUES (@UserID, @FileID, @DirectoryID, @Bytes)", table);
                    command.Parameters.Add(GetInt64Param("@UserID"));
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareUpdateStatisticsCommand(string table)
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = String.Format("UPDATE [{0}] SET [Bytes] = @Bytes WHERE [UserID] = @UserID AND [FileID] = @FileID AND [DirectoryID] = @DirectoryID", table);
                    command.Parameters.Add(GetInt64Param("@UserID"));
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@Bytes"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                protected SQLiteCommand PrepareSelectTotalsCommand(bool bUser, string table)
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    // Example: (true, "MailTotals") gives "SELECT [Count], [Bytes] FROM
                    // [MailTotals] WHERE [DirectoryID]=@DirectoryID AND [UserID]=@UserID".
                    command.CommandText = String.Format("SELECT [Count], [Bytes] FROM [{0}] WHERE [DirectoryID]=@DirectoryID{1}", table, (bUser) ? " AND [UserID]=@UserID" : string.Empty);
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@UserID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Maps a user name to its Users row ID, creating the row when needed, and caches
                /// successful lookups in _userids. It returns -1 when the select finds nothing, and
                /// that outcome is not cached. A null user throws ArgumentNullException from the
                /// dictionary.
                /// </summary>
                protected long GetUserID(string user)
                {
                    long ID = -1;
                    if (_userids.ContainsKey(user))
                    {
                        return _userids[user];
                    }
                    if (null == _commandInsertUser)
                    {
                        _commandInsertUser = PrepareInsertUserCommand();
                    }
                    _commandInsertUser.Parameters["@Name"].Value = user;
                    // The insert runs before the select so that the select always finds the row,
                    // whether it existed before or was just added.
                    _commandInsertUser.ExecuteNonQuery();
                    if (null == _commandSelectUser)
                    {
                        _commandSelectUser = PrepareSelectUserCommand();
                    }
                    _commandSelectUser.Parameters["@Name"].Value = user;
                    object value = _commandSelectUser.ExecuteScalar();
                    if (null != value && typeof(DBNull) != value.GetType())
                    {
                        ID = Convert.ToInt64(value);
                        _userids[user] = ID;
                    }
                    return ID;
                }

                protected BackupCounts GetStatistics(SQLiteCommand command, string user, string location)
                {
                    BackupCounts counts = new BackupCounts();
                    long userId = -1;
                    long directoryId = GetDirectoryID(new string[] { location });
                    if (-1 != directoryId)
                    {
                            command.Parameters["@UserID"].Value = userId;
                            command.Parameters["@DirectoryID"].Value = directoryId;
                            using (SQLiteDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                            {
                                if (reader.Read())
                                {
                                    counts.Files = reader.GetInt64(0);
                                    counts.Bytes = reader.GetInt64(1);
                                }
                            }
                    }
                    return counts;
                }

                /// <summary>
                /// Upserts one statistics row keyed by user, file and directory. The commands are
                /// passed by ref, so whatever is prepared here is cached in the caller's field for
                /// the next call. Example: a row holding 1024 bytes for a file that is now 4096
                /// bytes is rewritten to 4096, not 5120. These writes do not add to the transaction
                /// count.
                /// </summary>
                protected void SetStatistics(long UserID, long FileID, long DirectoryID, long Bytes, string table, ref SQLiteCommand commandInsert, ref SQLiteCommand commandUpdate)
                {
                    if (null == commandInsert)
                    {
                        commandInsert = PrepareInsertStatisticsCommand(table);
                    }
                    commandInsert.Parameters["@UserID"].Value = UserID;
                    commandInsert.Parameters["@FileID"].Value = FileID;
                    commandInsert.Parameters["@DirectoryID"].Value = DirectoryID;
                    commandInsert.Parameters["@Bytes"].Value = Bytes;
                    if (0 == commandInsert.ExecuteNonQuery())
                    {
                        if (null == commandUpdate)
                        {
                            commandUpdate = PrepareUpdateStatisticsCommand(table);
                        }
                        commandUpdate.Parameters["@UserID"].Value = UserID;
                        commandUpdate.Parameters["@FileID"].Value = FileID;
                        commandUpdate.Parameters["@DirectoryID"].Value = DirectoryID;
                        commandUpdate.Parameters["@Bytes"].Value = Bytes;
                        commandUpdate.ExecuteNonQuery();
                    }
                }

                protected SQLiteCommand PrepareGetLastBackedUpFilesCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [FileID] FROM [FileDestinations] WHERE [DirectoryID] = @DestinationDirectoryID ORDER BY [Copied] DESC";
                    command.Parameters.Add(GetInt64Param("@DestinationDirectoryID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Returns the source directory and name of files with errors on one destination.
                /// </summary>
                protected SQLiteCommand PrepareGetErrorFilesCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    // The LIMIT equals the total row count of ErrorFiles, which is never smaller
                    // than the filtered result, so it does not cut rows.
                    command.CommandText = "SELECT Files.DirectoryID, Files.FileName FROM ErrorFiles INNER JOIN Files ON ErrorFiles.FileID = Files.FileID WHERE (ErrorFiles.DirectoryID = @DirectoryID) LIMIT (SELECT COUNT(1) FROM [ErrorFiles])";
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// bInitial restricts the list to InitialBackup rows. As in the error query, the
                /// LIMIT is the table's full row count and leaves the result whole.
                /// </summary>
                protected SQLiteCommand PrepareGetShadowCopyFilesCommand(bool bInitial)
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = (bInitial) ? "SELECT Files.DirectoryID, Files.FileName FROM ShadowCopyFiles INNER JOIN Files ON ShadowCopyFiles.FileID = Files.FileID WHERE (ShadowCopyFiles.DirectoryID = @DirectoryID) AND (ShadowCopyFiles.InitialBackup = 1) LIMIT (SELECT COUNT(1) FROM [ShadowCopyFiles])" : "SELECT Files.DirectoryID, Files.FileName FROM ShadowCopyFiles INNER JOIN Files ON ShadowCopyFiles.FileID = Files.FileID WHERE (ShadowCopyFiles.DirectoryID = @DirectoryID) LIMIT (SELECT COUNT(1) FROM [ShadowCopyFiles])";
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Looks up the stored Modified value for one file on one destination.
                /// GetFileModifiedDateTimeForDestination uses it and falls back to the caller's
                /// time when nothing comes back.
                /// </summary>
                protected SQLiteCommand PrepareGetFileModifiedforDestination()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [Modified] FROM [FileDestinations] WHERE [DirectoryID] = @DirectoryID AND [FileID] = @FileID";
                    command.Parameters.Add(GetInt64Param("@DirectoryID"));
                    command.Parameters.Add(GetInt64Param("@FileID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Cache of user name to Users ID for this manifest instance. It is filled only by
                /// GetUserID and lives as long as the instance.
                /// </summary>
                protected Dictionary<string, long> _userids = new Dictionary<string, long>();
                #endregion

                #region source paths

                /// <summary>
                /// Reports the configured batch size to ManifestDB.
                /// </summary>
                protected override uint MaxTransactionCount
                {
                    get
                    {
                        return _transactionCount;
                    }
                }

                /// <summary>
                /// Runs the embedded schema script as one command each time a new connection is
                /// opened, then tries to add two columns that older files may lack. Because it runs
                /// against existing files too, the script must succeed on a database that already
                /// has its tables, or Open throws.
                /// </summary>
                protected override void Create()
                {
                    Assembly assembly = GetType().Assembly;
                    // GetManifestResourceStream returns null when the resource name does not match
                    // the embedded resource, and the StreamReader constructor then throws
                    // ArgumentNullException.
                    using (Stream stream = assembly.GetManifestResourceStream("WDBackupLibrary.manifest.sql"))
                    {
                        using (SQLiteCommand command = _connection.CreateCommand())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                command.CommandText = reader.ReadToEnd();
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    // Alter an existing database adding the "Modified" column if not exists.
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        // SQLite has no "ADD COLUMN IF NOT EXISTS". The statement is tried, and
                        // the error raised when the column already exists is swallowed, which
                        // makes the step safe to repeat.
                        command.CommandText = "ALTER TABLE [FileDestinations] ADD COLUMN [Modified] [bigint] NULL;";
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch
                        {

                        }
                        // Journal rows from older files gain rescan with a default of 1. The
                        // Journal writers in this class set it to 0 explicitly.
                        command.CommandText = "ALTER TABLE [Journal] ADD COLUMN [rescan] [bit] DEFAULT (1);";
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch
                        {
                        }
                    }
                }

                /// <summary>
                /// Opens or reopens the manifest connection under syncRoot. A first call creates
                /// the connection with the read-only flag and runs Create. Later calls reopen the
                /// same connection object if it is no longer open, so the readOnly argument only
                /// matters the first time.
                /// </summary>
                public override void Open(bool readOnly)
                {
                    lock (syncRoot)
                    {
                        string file = MIVIRIO.Path.Combine(_path, _file);
                        if (null == _connection)
                        {
                            // The read-only keyword is appended directly to ConnectionString, so
                            // that string must end with ';' for the two to parse as separate
                            // keywords.
                            _connection = new SQLiteConnection(String.Format("{0}{1}", ConnectionString, (readOnly) ? "Read Only=True;" : "Read Only=False;"));
                            _connection.Open();
                            Create();
                        }
                        if (null != _connection)
                        {
                            // Open and Connecting both count as usable. Any other state, such as
                            // Closed, leads to a reopen.
                            switch (_connection.State)
                            {
                                case ConnectionState.Open:
                                case ConnectionState.Connecting:
                                    break;
                                default:
                                    _connection.Open();
                                    using (SQLiteCommand command = _connection.CreateCommand())
                                    {
                                        command.CommandText = "PRAGMA foreign_keys = ON;";
                                        command.ExecuteNonQuery();
                                    }
                                    break;
                            }
                        }
                    }
                }


                /// <summary>
                /// Returns a journal directory's parent ID and name. GetJournalPath uses it to
                /// climb from a leaf to the top level.
                /// </summary>
                protected SQLiteCommand PrepareDirectoryJournalPathSelectCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [ParentDirectoryID], [DirectoryName] FROM [JournalDirectories] WHERE [DirectoryID] = @ID";
                    command.Parameters.Add(GetInt64Param("@ID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Rebuilds a journal path by following ParentDirectoryID links up to -1 and
                /// prepending each stored name. Example: 12 → ("New\\", parent 9) → ("Data\\",
                /// parent 5) → ("C:\\", parent -1) gives "C:\\Data\\New\\", which ends in a
                /// separator because every stored name does. An ID of -1 returns an empty string at
                /// once.
                /// </summary>
                public string GetJournalPath(SQLiteCommand commandSelect, long ID)
                {
                    StringBuilder builder = new StringBuilder();
                    while (-1 != ID)
                    {
                        commandSelect.Parameters["@ID"].Value = ID;
                        using (SQLiteDataReader reader = commandSelect.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (reader.Read())
                            {
                                ID = reader.GetInt64(0);
                                // Names are prepended because the walk runs from the deepest level
                                // upward.
                                builder.Insert(0, reader.GetString(1));
                            }
                            else
                            {
                                // A broken chain anywhere returns an empty string rather than a
                                // partial path.
                                return string.Empty;
                            }
                        }
                    }
                    return builder.ToString();
                }

                /// <summary>
                /// Prepares the path select on first use and caches it for later calls.
                /// </summary>
                public string GetJournalPath(long pathID)
                {
                    if (null == _commandJournalDirectoryPathSelect)
                    {
                        _commandJournalDirectoryPathSelect = PrepareDirectoryJournalPathSelectCommand();
                    }
                    return GetJournalPath(_commandJournalDirectoryPathSelect, pathID);
                }

                /// <summary>
                /// Journal directories live in their own JournalDirectories tree, separate from the
                /// Directories tree used for files. IDs from one tree are not valid in the other.
                /// </summary>
                private SQLiteCommand PrepareJournalDirectoryIDSelectCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.CommandText = "SELECT [DirectoryID] FROM [JournalDirectories] WHERE [DirectoryName] = @Name AND [ParentDirectoryID] = @ParentID";
                    command.Parameters.Add(GetStringParam("@Name"));
                    command.Parameters.Add(GetInt64Param("@ParentID"));
                    command.Prepare();
                    return command;
                }

                /// <summary>
                /// Uses INSERT OR IGNORE, unlike the file tree's directory insert, and is bound to
                /// Transaction and registered with Add.
                /// </summary>
                private SQLiteCommand PrepareJournalDirectoryInsertCommand()
                {
                    SQLiteCommand command = _connection.CreateCommand();
                    command.Transaction = Transaction;
                    command.CommandText = "INSERT OR IGNORE INTO [JournalDirectories] ([ParentDirectoryID], [DirectoryName]) VALUES (@ParentID, @Name)";
                    command.Parameters.Add(GetInt64Param("@ParentID"));
                    command.Parameters.Add(GetStringParam("@Name"));
                    command.Prepare();
                    Add(command);
                    return command;
                }

                /// <summary>
                /// Same find-or-create walk as InsertDirectory, over JournalDirectories. It has no
                /// null or empty check: an empty array returns -1, and its inserts do not add to
                /// the transaction count.
                /// </summary>
                protected long InsertJournalDirectory(SQLiteCommand commandSelect, SQLiteCommand commandInsert, SQLiteCommand commandIdentity, string[] tokens)
                {
                    long ID = -1;
                    int nCount = tokens.Length;
                    for (int i = 0; i < nCount; i++)
                    {
                        string token = tokens[i].TrimEnd('\\', '/');
                        // On Linux the first token of an absolute path is its root, which is empty; it is
                        // kept as the level "/", so a stored path starts at the root.
                        if (!string.IsNullOrEmpty(token) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                        {
                            string path = token + System.IO.Path.DirectorySeparatorChar;
                            commandSelect.Parameters["@Name"].Value = path;
                            commandSelect.Parameters["@ParentID"].Value = ID;
                            object value = commandSelect.ExecuteScalar();
                            if (null != value && typeof(DBNull) != value.GetType())
                            {
                                ID = Convert.ToInt64(value);
                            }
                            else
                            {
                                commandInsert.Parameters["@Name"].Value = path;
                                commandInsert.Parameters["@ParentID"].Value = ID;
                                commandInsert.ExecuteNonQuery();
                                // The shared identity command supplies the ID of the row just
                                // inserted, which becomes the parent of the next token.
                                value = commandIdentity.ExecuteScalar();
                                if (null != value && typeof(DBNull) != value.GetType())
                                {
                                    ID = Convert.ToInt64(value);
                                }
                            }
                        }
                    }
                    return ID;
                }

                /// <summary>
                /// Prepares the journal select, journal insert and shared identity commands on
                /// first use, then runs the find-or-create walk.
                /// </summary>
                public long InsertJournalPath(string[] tokens)
                {
                    if (null == _commandJournalDirectoryIDSelect)
                    {
                        _commandJournalDirectoryIDSelect = PrepareJournalDirectoryIDSelectCommand();
                    }
                    if (null == _commandJournalDirectoryInsert)
                    {
                        _commandJournalDirectoryInsert = PrepareJournalDirectoryInsertCommand();
                    }
                    if (null == _commandIdentity)
                    {
                        _commandIdentity = PrepareIdentityCommand();
                    }
                    return InsertJournalDirectory(_commandJournalDirectoryIDSelect, _commandJournalDirectoryInsert, _commandIdentity, tokens);
                }

                /// <summary>
                /// Lookup-only version of the journal walk. It returns -1 as soon as a level is
                /// missing.
                /// </summary>
                protected long GetJournalDirectoryID(SQLiteCommand commandSelect, string[] tokens)
                {
                    long ID = -1;
                    int nCount = tokens.Length;
                    for (int i = 0; i < nCount; i++)
                    {
                        string token = tokens[i].TrimEnd('\\', '/');
                        // On Linux the first token of an absolute path is its root, which is empty; it is
                        // kept as the level "/", so a stored path starts at the root.
                        if (!string.IsNullOrEmpty(token) || (0 == i && '/' == System.IO.Path.DirectorySeparatorChar))
                        {
                            string path = token + System.IO.Path.DirectorySeparatorChar;
                            commandSelect.Parameters["@Name"].Value = path;
                            commandSelect.Parameters["@ParentID"].Value = ID;
                            object value = commandSelect.ExecuteScalar();
                            if (null != value && typeof(DBNull) != value.GetType())
                            {
                                ID = Convert.ToInt64(value);
                            }
                            else
                            {
                                return -1;
                            }
                        }
                    }
                    return ID;
                }

                /// <summary>
                /// Find-or-create for a journal path. A path that was just created is committed at
                /// once, so its new IDs are durable before the caller writes Journal rows that
                /// refer to them.
                /// </summary>
                public long GetJournalPathID(string[] tokens)
                {
                    if (null == _commandJournalDirectoryIDSelect)
                    {
                        _commandJournalDirectoryIDSelect = PrepareJournalDirectoryIDSelectCommand();
                    }
                    long ID = GetJournalDirectoryID(_commandJournalDirectoryIDSelect, tokens);
                    // if we can't find the path, add it:
                    if (-1 == ID)
                    {
                        ID = InsertJournalPath(tokens);
                        CommitTransaction();
                    }
                    return ID;
                }

                /// <summary>
                /// Loads every Journal row for a destination (directory ID, category mask, journal
                /// ID, next USN and rescan flag) into a new table.
                /// </summary>
                public DataTable GetJournalData(long destinationID)
                {
                    DataTable table = new DataTable();
                    using (SQLiteCommand command = _connection.CreateCommand())
                    {
                        command.CommandText = "SELECT DirectoryID, Categories, JournalID, NextUSN, rescan FROM Journal WHERE DestinationID = @DestinationID";
                        command.Parameters.AddWithValue("@DestinationID", destinationID);
                        using (IDataReader reader = command.ExecuteReader())
                        {
                            table.BeginLoadData();
                            table.Load(reader);
                            table.EndLoadData();
                        }
                    }
                    return table;
                }

                /// <summary>
                /// Ensures a placeholder Journal row exists for the directory and destination, with
                /// rescan 0 and the other columns left to their defaults. An existing row is left
                /// untouched, including its rescan value.
                /// </summary>
                public void SetDefaultJournalData(long pathID, long destinationID)
                {
                    if (null == _insertDefaultJournalDataCommand)
                    {
                        _insertDefaultJournalDataCommand = _connection.CreateCommand();
                        _insertDefaultJournalDataCommand.Transaction = Transaction;
                        Add(_insertDefaultJournalDataCommand);
                        _insertDefaultJournalDataCommand.CommandText = "INSERT OR IGNORE INTO Journal (DirectoryID, DestinationID, rescan) VALUES (@DirectoryID, @DestinationID, 0) ";
                        _insertDefaultJournalDataCommand.Parameters.Add(GetInt64Param("@DirectoryID"));
                        _insertDefaultJournalDataCommand.Parameters.Add(GetInt64Param("@DestinationID"));
                        _insertDefaultJournalDataCommand.Prepare();
                    }

                    _insertDefaultJournalDataCommand.Parameters["@DirectoryID"].Value = pathID;
                    _insertDefaultJournalDataCommand.Parameters["@DestinationID"].Value = destinationID;
                    _insertDefaultJournalDataCommand.ExecuteNonQuery();
                }

                /// <summary>
                /// Upserts a directory's journal state for a destination. The category mask is
                /// stored as an int and the journal ID and next USN as strings. Both the insert and
                /// the update set rescan to 0, so saving state always clears the rescan flag.
                /// </summary>
                public void SetJournalData(long pathID, long destinationID, Categories categories, string journalID, string startUSN)
                {
                    if (null == _insertJournalDataCommand)
                    {
                        _insertJournalDataCommand = _connection.CreateCommand();
                        _insertJournalDataCommand.Transaction = Transaction;
                        Add(_insertJournalDataCommand);
                        _insertJournalDataCommand.CommandText = "INSERT OR IGNORE INTO Journal (DirectoryID, DestinationID, Categories, JournalID, NextUSN, rescan) VALUES (@DirectoryID, @DestinationID, @Categories, @JournalID, @NextUSN, 0) ";
                        _insertJournalDataCommand.Parameters.Add(GetInt64Param("@DirectoryID"));
                        _insertJournalDataCommand.Parameters.Add(GetInt64Param("@DestinationID"));
                        _insertJournalDataCommand.Parameters.Add(GetInt32Param("@Categories"));
                        _insertJournalDataCommand.Parameters.Add(GetStringParam("@JournalID"));
                        _insertJournalDataCommand.Parameters.Add(GetStringParam("@NextUSN"));
                        _insertJournalDataCommand.Prepare();
                    }

                    _insertJournalDataCommand.Parameters["@DirectoryID"].Value = pathID;
                    _insertJournalDataCommand.Parameters["@DestinationID"].Value = destinationID;
                    _insertJournalDataCommand.Parameters["@Categories"].Value = (int)categories;
                    _insertJournalDataCommand.Parameters["@JournalID"].Value = journalID;
                    _insertJournalDataCommand.Parameters["@NextUSN"].Value = startUSN;

                    // Zero rows from the INSERT OR IGNORE means a row already existed, so the
                    // UPDATE overwrites its fields with the new values.
                    if (0 == _insertJournalDataCommand.ExecuteNonQuery())
                    {
                        if (null == _updateJournalDataCommand)
                        {
                            _updateJournalDataCommand = _connection.CreateCommand();
                            _updateJournalDataCommand.Transaction = Transaction;
                            Add(_updateJournalDataCommand);
                            _updateJournalDataCommand.CommandText = "UPDATE Journal SET Categories = @Categories, JournalID = @JournalID, NextUSN = @NextUSN, rescan = 0 WHERE DirectoryID = @DirectoryID AND DestinationID = @DestinationID";
                            _updateJournalDataCommand.Parameters.Add(GetInt64Param("@DirectoryID"));
                            _updateJournalDataCommand.Parameters.Add(GetInt64Param("@DestinationID"));
                            _updateJournalDataCommand.Parameters.Add(GetInt32Param("@Categories"));
                            _updateJournalDataCommand.Parameters.Add(GetStringParam("@JournalID"));
                            _updateJournalDataCommand.Parameters.Add(GetStringParam("@NextUSN"));
                            _updateJournalDataCommand.Prepare();
                        }

                        _updateJournalDataCommand.Parameters["@DirectoryID"].Value = pathID;
                        _updateJournalDataCommand.Parameters["@DestinationID"].Value = destinationID;
                        _updateJournalDataCommand.Parameters["@Categories"].Value = (int)categories;
                        _updateJournalDataCommand.Parameters["@JournalID"].Value = journalID;
                        _updateJournalDataCommand.Parameters["@NextUSN"].Value = startUSN;

                        _updateJournalDataCommand.ExecuteNonQuery();
                    }
                }

                #region Variables

                /// <summary>
                /// Journal commands are private and built on first use. The three write commands
                /// among them are bound to Transaction and registered with Add.
                /// </summary>
                private SQLiteCommand _commandJournalDirectoryPathSelect;
                private SQLiteCommand _commandJournalDirectoryIDSelect;
                private SQLiteCommand _commandJournalDirectoryInsert;
                private SQLiteCommand _insertDefaultJournalDataCommand;
                private SQLiteCommand _insertJournalDataCommand;
                private SQLiteCommand _updateJournalDataCommand;
                protected SQLiteCommand _clearStatistics;

       
                #endregion

                #endregion

                #endregion
            }


            #endregion

            #region ManifestManager

            /// <summary>
            /// Hands out one BackupManifest per manifest name and serializes access to each one
            /// with its monitor. The protected constructor means instances come only from the
            /// static _instance field, which Singleton rebuilds after CloseAll.
            /// </summary>
            internal class SourceManifestManager : ManifestManager
            {
                protected SourceManifestManager() : base()
                {
                }

                protected override ManifestDB OpenConnection(string name)
                {
                    // Every manifest this manager caches is a BackupManifest, which is why
                    // SourceManifest can cast the result of Lock to that type.
                    return (new BackupManifest(name));
                }

                /// <summary>
                /// Only drops the singleton reference. The next read of Singleton constructs a new
                /// manager, and nothing in this method closes the manifests.
                /// </summary>
                public static void CloseAll()
                {
                    _instance = null;
                }

                internal static SourceManifestManager Singleton
                {
                    get
                    {
                        if (null == _instance)
                        {
                            _instance = new SourceManifestManager();
                        }
                        return _instance;
                    }
                }

                /// <summary>
                /// Returns the manifest for name, opened and with its monitor held by the calling
                /// thread, or null when _manifests is null. The monitor stays held after the
                /// return; SourceManifest.Dispose hands the manifest to Unlock.
                /// </summary>
                public override ManifestDB Lock(string name)
                {
                    ManifestDB manifest = null;
                    if (null != _manifests)
                    {
                        lock (_manifests)
                        {
                            // The first Lock for a name creates its manifest and caches it in
                            // _manifests. Later calls reuse it, so one manifest file maps to one
                            // object and one monitor.
                            if (!_manifests.ContainsKey(name))
                            {
                                ManifestDB connection = OpenConnection(name);
                                _manifests.Add(name, connection);
                            }
                            manifest = _manifests[name];
                        }
                    }
                    if (null != manifest)
                    {
                        // Entering the monitor happens after the dictionary lock is released, so a
                        // thread waiting for a busy manifest does not block lookups of other
                        // names. Monitor is re-entrant, so a thread that already holds the
                        // manifest can lock it again.
                        Monitor.Enter(manifest);
                        try
                        {
                            manifest.Open();
                        }
                        catch
                        {
                            // If Open throws, the monitor is released before rethrowing, so a
                            // failed open leaves the manifest lockable by other threads.
                            Monitor.Exit(manifest);
                            throw;
                        }
                    }
                    return (manifest);
                }

                /// <summary>
                /// Eagerly created. Singleton also recreates it lazily after CloseAll has cleared
                /// it.
                /// </summary>
                protected static SourceManifestManager _instance = new SourceManifestManager();
            }


            #endregion
        }

        #region Constructors

        /// <summary>
        /// The manager is keyed by ManifestDB.GetAlnum(name), so any two sources that give the same
        /// key share one manifest and one monitor.
        /// </summary>
        private SourceManifest(string name)
        {
            Manifest = Hidden.SourceManifestManager.Singleton.Lock(ManifestDB.GetAlnum(name)) as Hidden.BackupManifest;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the manifest locked in the constructor. Every static method wraps its instance
        /// in using, so this runs even when the manifest call throws.
        /// </summary>
        public virtual void Dispose()
        {
            Hidden.SourceManifestManager.Singleton.Unlock(Manifest);
        }

        /// <summary>
        /// Like the other static methods, each call locks, opens and unlocks the source's manifest
        /// for just this one operation.
        /// </summary>
        public static DataTable GetJournalData(string source, long destinationID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetJournalData(destinationID));
            }
        }

        public static string GetJournalPath(string source, long ID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetJournalPath(ID));
            }
        }

        /// <summary>
        /// Resolves, or creates and commits, the journal directory for tokens, then makes sure a
        /// placeholder Journal row exists for it and the destination.
        /// </summary>
        public static void SetDefaultJournalData(string source, string[] tokens, long destinationID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long ID = manifest.Manifest.GetJournalPathID(tokens);
                manifest.Manifest.SetDefaultJournalData(ID, destinationID);
            }
        }

        /// <summary>
        /// Same journal-path resolution as above, followed by an upsert of the full journal state
        /// for the directory and destination.
        /// </summary>
        public static void SetJournalData(string source, string[] tokens, long destinationID, Categories categories, string journalID, string startUSN)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long ID = manifest.Manifest.GetJournalPathID(tokens);
                manifest.Manifest.SetJournalData(ID, destinationID, categories, journalID, startUSN);
            }
        }

        public static DataTable GetDiffFileReader(string source, long sourceID, long destinationID, string tableName)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetDiffFileReader(sourceID, destinationID, tableName));
            }
        }

        public static bool HasShadowCopyFiles(string source, long destinationID, bool bInitial)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.HasShadowCopyFiles(destinationID, bInitial));
            }
        }

        public static DataTable GetShadowCopyFileReader(string source, long destinationID, bool bInitial)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetShadowCopyFileReader(destinationID, bInitial));
            }
        }

        /// <summary>
        /// Records that a file needs a shadow copy for a destination. It resolves or creates the
        /// directory and file, counts source statistics under sourceID, and marks the shadow copy,
        /// plus an error row when the file is not yet at the destination. When the file is already
        /// there, it also records the copy and counts destination statistics.
        /// </summary>
        public static void SetShadowCopyForDestination(ValteFen.Factories.ISession session, string source, long sourceID, BackupRules rules, string path,
            string file, long bytes, string[] pathTokens, ItemAttributes attributes, long lastWriteTime, string destination, long destinationID,
            bool fileExistsAtDestination, bool deleteShadowCopy)
        {
            // The status is built with success severity, so the ErrorFiles row written for a
            // missing destination copy marks the file as pending rather than failed.
            int hr = Macros.MAKE_HRESULT(Macros.SEVERITY_SUCCESS, Macros.FACILITY_ITF, (uint)BackupErrorCode.ShadowCopyRequired);
            using (SourceManifest manifest = new SourceManifest(source))
            {
                // Resolve-or-create is repeated in several entry points: look up the directory,
                // insert it if missing, then do the same for the file, so every later write has
                // real IDs.
                long pathID = manifest.Manifest.GetDirectoryID(pathTokens);
                if (-1 == pathID)
                {
                    pathID = manifest.Manifest.InsertDirectory(pathTokens);
                }
                long fileID = manifest.Manifest.GetFileID(pathID, file);
                if (-1 == fileID)
                {
                    fileID = manifest.Manifest.InsertFile(pathID, file);
                }
                manifest.Manifest.SetFileStatistics(session, rules, path, pathTokens, file, attributes, bytes, fileID, new long[] { sourceID }, destination, destinationID);
                // The shadow-copy row is written before the copy is recorded. With
                // deleteShadowCopy true, SetFileInfoForDestination then removes the row just
                // written and the file's error row.
                manifest.Manifest.SetShadowCopyForDestination(fileID, bytes, destinationID, fileExistsAtDestination, hr);
                // set the backup information for this destination:
                if (fileExistsAtDestination)
                {
                    manifest.Manifest.SetFileInfoForDestination(destinationID, fileID, bytes, lastWriteTime, deleteShadowCopy);
                    manifest.Manifest.SetFileStatistics(session, rules, path, pathTokens, file, attributes, bytes, fileID, new long[] { destinationID }, destination, destinationID);
                }
            }

        }

        public static DataTable GetErrorFileReader(string source, long destinationID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetErrorFileReader(destinationID));
            }
        }

        /// <summary>
        /// Find-or-create for a directory path, returning its ID. Nothing is committed here; the
        /// new rows wait in the current transaction.
        /// </summary>
        public static long GetPathID(string source, string[] pathTokens)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long path = manifest.Manifest.GetDirectoryID(pathTokens);
                if (-1 == path)
                {
                    path = manifest.Manifest.InsertDirectory(pathTokens);
                }
                return path;
            }
        }
        /// <summary>
        /// A whole source or destination path is one token, the same way GetBackupCounts,
        /// GetErrors and SetTallied look it up.
        /// </summary>
        public static long GetPathID(string source, string path)
        {
            return GetPathID(source, new string[] { path });
        }

        // insert file record, don't update the backup info
        public static long InsertFile(string source, long pathID, string file)
        {
            // Calls the manifest's InsertFile directly, so a row is added on each call. Callers
            // that might repeat a file should check GetFileID first, as the other entry points do.
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return manifest.Manifest.InsertFile(pathID, file);
            }
        }

        public static long GetFileID(string source, long pathID, string file)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return manifest.Manifest.GetFileID(pathID, file);
            }
        }

        /// <summary>
        /// Marks a file as pending for a destination by writing an ErrorFiles row with hr.
        /// Directory and file rows are created when missing.
        /// </summary>
        public static void SetFilePendingBackup(string source, long destinationID, long bytes, int hr, string[] pathTokens, string file)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long pathID = manifest.Manifest.GetDirectoryID(pathTokens);
                if (-1 == pathID)
                {
                    pathID = manifest.Manifest.InsertDirectory(pathTokens);
                }
                long fileID = manifest.Manifest.GetFileID(pathID, file);
                if (-1 == fileID)
                {
                    fileID = manifest.Manifest.InsertFile(pathID, file);
                }
                // A file that already has a FileDestinations row for this destination is left
                // alone, so a file copied earlier is not turned back into a pending one.
                if (!manifest.Manifest.FileDestinationExists(destinationID, fileID))
                {
                    manifest.Manifest.SetFileErrorForDestination(destinationID, fileID, bytes, hr);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget version of SetFilePendingBackup using the success-severity shadow-copy
        /// status. Any exception is logged with its message and swallowed, and the caller gets no
        /// result.
        /// </summary>
        public static void TrySetFilePendingBackup(string source, long destinationID, long bytes, string[] pathTokens, string file)
        {
            try
            {
                int hr = Macros.MAKE_HRESULT(Macros.SEVERITY_SUCCESS, Macros.FACILITY_ITF, (uint)BackupErrorCode.ShadowCopyRequired);
                SetFilePendingBackup(source, destinationID, bytes, hr, pathTokens, file);
            }
            catch (Exception x)
            {
                EventLogger.Singleton.LogError("TrySetFilePendingBackup", x.Message);
            }
        }

        /// <summary>
        /// Unconditionally records an error for the file and destination, creating the directory
        /// and file rows as needed. Unlike SetFilePendingBackup, it does not check for an earlier
        /// copy.
        /// </summary>
        public static void SetFileErrorForDestination(string source, long destinationID, string[] pathTokens, string file, long bytes, int hr)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long pathID = manifest.Manifest.GetDirectoryID(pathTokens);
                if (-1 == pathID)
                {
                    pathID = manifest.Manifest.InsertDirectory(pathTokens);
                }
                long fileID = manifest.Manifest.GetFileID(pathID, file);
                if (-1 == fileID)
                {
                    fileID = manifest.Manifest.InsertFile(pathID, file);
                }
                manifest.Manifest.SetFileErrorForDestination(destinationID, fileID, bytes, hr);
            }
        }

        /// <summary>
        /// Returns true when the error was recorded and false after logging the exception message.
        /// No exception reaches the caller.
        /// </summary>
        public static bool TrySetFileErrorForDestination(string source, long destinationID, string[] pathTokens, string file, long bytes, int hr)
        {
            try
            {
                SetFileErrorForDestination(source, destinationID, pathTokens, file, bytes, hr);
                return true;
            }
            catch (Exception x)
            {
                EventLogger.Singleton.LogError("TrySetFileErrorForDestination", x.Message);
            }
            return false;
        }

        /// <summary>
        /// Updates statistics for a file on the source side, the destination side, or both, in one
        /// manifest lock. With both flags false it returns without opening the manifest, so no
        /// directory or file rows are created.
        /// </summary>
        public static void SetFileStatistics(ValteFen.Factories.ISession session, string source, long sourceID, BackupRules rules, string path, string file,
            long bytes, string[] pathTokens, ItemAttributes attributes, long lastWriteTime, string destination,
            long destinationID, bool setSourceStats, bool setDestinationStats)
        {
            if (setSourceStats || setDestinationStats)
            {
                using (SourceManifest manifest = new SourceManifest(source))
                {
                    long pathID = manifest.Manifest.GetDirectoryID(pathTokens);
                    if (-1 == pathID)
                    {
                        pathID = manifest.Manifest.InsertDirectory(pathTokens);
                    }
                    long fileID = manifest.Manifest.GetFileID(pathID, file);
                    if (-1 == fileID)
                    {
                        fileID = manifest.Manifest.InsertFile(pathID, file);
                    }
                    if (setSourceStats)
                    {
                        // Source statistics use sourceID as the only target. The tally row still
                        // goes to destinationID inside SetFileStatistics.
                        manifest.Manifest.SetFileStatistics(session, rules, path, pathTokens, file, attributes, bytes, fileID, new long[] { sourceID }, destination, destinationID);
                    }
                    if (setDestinationStats)
                    {
                        // The destination copy is recorded with deleteShadowCopy always true, so a
                        // successful statistics update also clears any waiting shadow-copy and
                        // error rows for this file and destination.
                        manifest.Manifest.SetFileInfoForDestination(destinationID, fileID, bytes, lastWriteTime, true);
                        manifest.Manifest.SetFileStatistics(session, rules, path, pathTokens, file, attributes, bytes, fileID, new long[] { destinationID }, destination, destinationID);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a directory through ManifestDB only when the path is already known. An unknown
        /// path is a silent no-op, and nothing is created.
        /// </summary>
        public static void DeleteDirectory(string source, string[] path)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long ID = manifest.Manifest.GetDirectoryID(path);
                if (-1 != ID)
                {
                    manifest.Manifest.DeleteDirectory(ID);
                }
            }
        }

        /// <summary>
        /// Returns false after logging, instead of throwing, when the lookup or the delete fails.
        /// </summary>
        public static bool TryDeleteDirectory(string source, string[] path)
        {
            try
            {
                DeleteDirectory(source, path);
                return true;
            }
            catch (Exception x)
            {
                EventLogger.Singleton.LogError("TryDeleteDirectory", x.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes one file by name from a known directory. An unknown directory path does nothing.
        /// </summary>
        public static void DeleteFile(string source, string[] path, string file)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                long directoryID = manifest.Manifest.GetDirectoryID(path);
                if (-1 != directoryID)
                {
                    manifest.Manifest.DeleteFile(directoryID, file);
                }
            }
        }

        /// <summary>
        /// Returns the path ManifestDB builds for a directory ID from the file tree, not the
        /// journal tree.
        /// </summary>
        public static string GetPath(string source, long ID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return manifest.Manifest.GetPath(ID);
            }
        }

        /// <summary>
        /// Returns only the file name for a file ID, or null when the ID is -1 or unknown.
        /// </summary>
        public static string GetFile(string source, long ID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return manifest.Manifest.GetFile(ID);
            }        
        }

        public static BackupErrorItem GetBackupErrorItem(string source, long FileID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetBackupErrorItem(FileID));
            }
        }

        /// <summary>
        /// The table is passed by ref so a caller passing null gets back the table created inside
        /// the manifest.
        /// </summary>
        public static void GetErrors(string source, string destination, ref DataTable table, long sourceID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.GetErrors(destination, ref table, sourceID);
            }
        }

        /// <summary>
        /// Statistics are read by path: location and locationTally are resolved as single
        /// whole-path tokens inside the manifest.
        /// </summary>
        public static BackupCategoryCounts GetStatistics(string source, string user, string location, string locationTally)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return manifest.Manifest.GetStatistics(user, location, locationTally);                    
            }
        }

        /// <summary>
        /// The destination is resolved as one whole-path token. A destination without a Directories
        /// row stores nothing.
        /// </summary>
        public static void SetTallied(string source, string destination, uint dwCategories)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.SetTallied(destination, dwCategories);
            }
        }

        public static uint GetTallied(string source, string destination)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetTallied(destination));
            }
        }

        /// <summary>
        /// Falls back to the passed lastWriteTime when the file was never recorded for this
        /// destination or the lookup fails.
        /// </summary>
        public static long GetFileModifiedDateTimeForDestination(string source, long fileID, long destinationID, long lastWriteTime)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                // get the modified time for destination file if we've backed up to this destination before.
                return (manifest.Manifest.GetFileModifiedDateTimeForDestination(fileID, destinationID, lastWriteTime));
            }
        }

        /// <summary>
        /// Records a copy for already-known IDs. It does no path resolution and does not update
        /// statistics.
        /// </summary>
        public static void SetFileInfoForDestination(string source, long destinationID, long fileID, long size, long lastWriteTime,
            bool deleteShadowCopy)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.SetFileInfoForDestination(destinationID, fileID, size, lastWriteTime, deleteShadowCopy);
            }
        }

        /// <summary>
        /// Removes one file's FileFolder statistics and its error, shadow-copy and destination rows
        /// for one destination. The per-category tables keep their rows.
        /// </summary>
        public static void ClearStatistics(string source, long destinationID, long fileID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.ClearStatistics(destinationID, fileID);
            }
        }

        /// <summary>
        /// Private, so outside callers reach it only through TryDeleteFileInfoForDestination, which
        /// reports failure as false.
        /// </summary>
        private static void DeleteFileInfoForDestination(string source, long destinationID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.DeleteFileInfoForDestination(destinationID);
            }
        }

        /// <summary>
        /// Wipes a destination's error, shadow-copy, copy and journal rows, logging and returning
        /// false on any exception.
        /// </summary>
        public static bool TryDeleteFileInfoForDestination(string source, long destinationID)
        {
            try
            {
                DeleteFileInfoForDestination(source, destinationID);
                return true;
            }
            catch (Exception x)
            {
                EventLogger.Singleton.LogError("TryDeleteFileInfoForDestination", x.Message);
            }
            return false;
        }

        /// <summary>
        /// Rewrites the HRESULT of every error row for the destination to the fixed disk-full
        /// value.
        /// </summary>
        public static void SetDiskFullForDestination(string source, long destinationID)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.SetDiskFullForDestination(destinationID);
            }
        }

        /// <summary>
        /// Same as SetDiskFullForDestination but returns false after logging instead of throwing.
        /// </summary>
        public static bool TrySetDiskFullForDestination(string source, long destinationID)
        {
            try
            {
                SetDiskFullForDestination(source, destinationID);
                return true;
            }
            catch (Exception x)
            {
                EventLogger.Singleton.LogError("TrySetDiskFullForDestination", x.Message);
            }
            return false;
        }

        /// <summary>
        /// Commits whatever writes are pending in the manifest's current transaction. Writes made
        /// through the other entry points stay in the transaction until a commit like this one.
        /// </summary>
        public static void Commit(string source)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.CommitTransaction();
            }
        }

        /// <summary>
        /// The destination is resolved as a single whole-path token; an unknown path returns the
        /// counts as constructed.
        /// </summary>
        public static BackupCounts GetBackupCounts(string source, string destination)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetBackupCounts(destination));
            }
        }

        /// <summary>
        /// Returns false with all totals zero when the user has no UserCategoryTally row. The user
        /// is still added to Users on the way.
        /// </summary>
        public static bool GetCategoryTotals(string source, string user, out long documentFiles, out long documentBytes, out long mailFiles, out long mailBytes,
    out long movieFiles, out long movieBytes, out long musicFiles, out long musicBytes, out long otherFiles, out long otherBytes,
    out long pictureFiles, out long pictureBytes)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                return (manifest.Manifest.GetCategoryTotals(user, out documentFiles, out documentBytes, out mailFiles, out mailBytes,
    out movieFiles, out movieBytes, out musicFiles, out musicBytes, out otherFiles, out otherBytes,
    out pictureFiles, out pictureBytes));
            }
        }

        /// <summary>
        /// Replaces the user's stored category totals with these values, creating the user and the
        /// tally row if needed.
        /// </summary>
        public static void SetCategoryTotals(string source, string user, long documentFiles, long documentBytes, long mailFiles,
            long mailBytes, long movieFiles, long movieBytes, long musicFiles, long musicBytes, long otherFiles,
            long otherBytes,
    long pictureFiles, long pictureBytes)
        {
            using (SourceManifest manifest = new SourceManifest(source))
            {
                manifest.Manifest.SetCategoryTotals(user, documentFiles, documentBytes, mailFiles, mailBytes,
                    movieFiles, movieBytes, musicFiles, musicBytes, otherFiles, otherBytes,
                    pictureFiles, pictureBytes);
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Set once in the constructor from the manager's Lock, and held until Dispose unlocks it.
        /// </summary>
        readonly Hidden.BackupManifest Manifest;

        #endregion

    }
}

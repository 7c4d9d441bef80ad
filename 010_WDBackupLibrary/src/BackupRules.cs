/*
 * Answers and applies backup-rule queries against RulesManifest. ExecuteRule dispatches a rule
 * name plus a WDCollections.IWDDictionary of parameters to one private handler, and the public
 * helper methods run the same matching for scans and statistics. Stored rules are read into three
 * per-user dictionaries (category, folder, file) keyed by "path*destination" or
 * "path*destination*file", and MatchForBackup looks for the deepest matching folder entry before
 * applying file rules and then pending edits. Pending file/folder edits stay in three in-memory
 * caches until CacheFileFolderApply writes them in one transaction and reloads, or
 * CacheFileFolderRevert drops them. Handlers that change stored rules run between two snapshots,
 * so the static Events object can raise BackupChanged for each affected source/destination pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using MIVIRIO;

namespace WDBackupLibrary
{
    /// <summary>
    /// This is the main interface for the Backup Control which encapsulated
    /// all access to the Rules Manifest database.
    /// </summary>
    public class BackupRules : IDisposable
    {
        /// <summary>
        /// Notifier shared by every BackupRules instance through the static Events property. It
        /// turns rule snapshots into one BackupChanged call per source/destination pair. Any
        /// exception, including one thrown by a subscriber, is logged through EventLogger and is
        /// not passed back to the caller.
        /// </summary>
        public class BackupRulesEvents
        {
            /// <summary>
            /// Receives source, destination, the negation of the scheduled flag, and the enabled
            /// flag. It stays null until something subscribes, and both notify methods check for
            /// that before calling it.
            /// </summary>
            public BackupChangedHandler BackupChanged;

            /// <summary>
            /// One source/destination pair already turned into paths. NotifyBackupChanged keeps
            /// these in a list sorted by the string from ToString, which is what lets it find
            /// duplicates with BinarySearch.
            /// </summary>
            internal class Backup
            {
                public string Source = string.Empty;
                public string Destination = string.Empty;
                public bool IsScheduled = false;
                public bool IsEnabled = false;

                public override string ToString()
                {
                    // Both parts are lowercased so that pairs differing only in case compare
                    // equal. For example, source "C:\A\" and destination "D:\" give the key
                    // "c:\a\d:\".
                    return String.Format("{0}{1}", Source.ToLower(), Destination.ToLower());
                }
            }

            internal class BackupComparer : IComparer<Backup>
            {
                public int Compare(Backup x, Backup y)
                {
                    // Culture-sensitive string.CompareTo on the lowercase keys. The list in
                    // NotifyBackupChanged must be built and searched with this same comparer, or
                    // BinarySearch results become meaningless.
                    return x.ToString().CompareTo(y.ToString());
                }
            }

            /// <summary>
            /// Internal, so code outside the assembly cannot create a second notifier and must use
            /// the instance held in BackupRules._events.
            /// </summary>
            internal BackupRulesEvents() { }

            /// <summary>
            /// Notify that the retrieve contents folder changed.
            /// </summary>
            /// <param name="source">The source path.</param>
            /// <param name="destination">The destination path.</param>
            /// <param name="isScheduled">True if the backup is scheduled.</param>
            /// <param name="isEnabled">True if the backup is enabled.</param>
            public void NotifyRetrieveContentsFolderChanged(string source, string destination, bool isScheduled, bool isEnabled)
            {
                try
                {
                    if (BackupChanged != null)
                    {
                        // The third argument is !isScheduled, the same inversion
                        // NotifyBackupChanged applies. When SetRetrieveFolder passes false, the
                        // handler therefore receives true.
                        BackupChanged(source, destination, !isScheduled, isEnabled);
                    }
                }
                catch (Exception ex) { EventLogger.Singleton.LogError("NotifyBackupChanged", ex.ToString()); }
            }

            /// <summary>
            /// Notify backup changed.
            /// </summary>
            /// <param name="snapshotBefore">The data table before.</param>
            /// <param name="snapshotAfter">The data table after.</param>
            public void NotifyBackupChanged(DataTable snapshotBefore, DataTable snapshotAfter)
            {
                try
                {
                    // Both snapshots are merged into one sorted list without duplicates, so a pair
                    // that appears before and after the change is reported only once.
                    BackupComparer comparer = new BackupComparer();
                    List<Backup> backups = new List<Backup>();
                    if (snapshotBefore != null)
                    {
                        // Select() with no filter returns every row. Because only missing pairs
                        // are inserted, a pair that appears twice in the before-table keeps the
                        // flags of the first row read.
                        foreach (DataRow row in snapshotBefore.Select())
                        {
                            Backup backup = new Backup();
                            Int64 sourceID = Convert.ToInt64(row["SourceID"]);
                            Int64 destinationID = Convert.ToInt64(row["DestinationID"]);
                            backup.IsScheduled = Convert.ToBoolean(row["ScheduledBackup"]);
                            backup.IsEnabled = Convert.ToBoolean(row["Enabled"]);
                            // The stored IDs are turned into paths, and the comparer uses these
                            // paths. Two rows whose IDs resolve to the same paths therefore count
                            // as the same pair.
                            backup.Source = RulesManifest.GetPath(sourceID);
                            backup.Destination = RulesManifest.GetPath(destinationID);
                            int index = backups.BinarySearch(backup, comparer);
                            // When the pair is not found, BinarySearch returns the bitwise
                            // complement of the insertion point. For example, -3 means insert at
                            // index 2, which keeps the list sorted for the next search.
                            if (index < 0) backups.Insert(~index, backup);
                        }
                    }
                    if (snapshotAfter != null)
                    {
                        foreach (DataRow row in snapshotAfter.Select())
                        {
                            Backup backup = new Backup();
                            Int64 sourceID = Convert.ToInt64(row["SourceID"]);
                            Int64 destinationID = Convert.ToInt64(row["DestinationID"]);
                            backup.IsScheduled = Convert.ToBoolean(row["ScheduledBackup"]);
                            backup.IsEnabled = Convert.ToBoolean(row["Enabled"]);
                            backup.Source = RulesManifest.GetPath(sourceID);
                            backup.Destination = RulesManifest.GetPath(destinationID);
                            int index = backups.BinarySearch(backup, comparer);
                            // After-rows overwrite a matching before-row, so the reported flags
                            // describe the state after the change. Pairs that exist only in the
                            // before-table keep their old flags, which means removed pairs are
                            // still reported.
                            if (index >= 0) backups[index] = backup;
                            else backups.Insert(~index, backup);
                        }
                    }
                    // Handlers run only after both tables have been merged. If one handler throws,
                    // the remaining pairs are not reported and the exception is logged.
                    if (BackupChanged != null)
                    {
                        foreach (Backup backup in backups)
                            BackupChanged(backup.Source, backup.Destination, !backup.IsScheduled, backup.IsEnabled);
                    }
                }
                catch (Exception ex) { EventLogger.Singleton.LogError("NotifyBackupChanged", ex.ToString()); }
            }
        }

        /// <summary>
        /// Parameter names that callers and the handlers below share. The handlers read values from
        /// the WDCollections.IWDDictionary by these exact strings, so renaming one changes what the
        /// handlers can find.
        /// </summary>
        public const string keyUser = "User";
        public const string keyPath = "Source Path";
        public const string keyFile = "Source File";
        public const string keyAttributes = "Source Attributes";
        public const string keyFileSize = "Source File Size";
        public const string keySource = "Source";
        public const string keyDestination = "Destination";
        public const string keyInclude = "Include";
        public const string keyIncludeSubDirectories = "Include Sub-Directories";
        public const string keyEnabled = "Enabled";
        public const string keyScheduled = "Scheduled";
        public const string keyCategoryBackup = "Category Backup";
        public const string keyIgnoreBlacklist = "Ignore Blacklist";
        public const string keyIncludedCategories = "Included Categories";
        public const string keyCategory = "Category";
        public const string keyFolderCurrentUser = "Current User Folder";
        public const string keyFolderApplicationData = "Application Data Folder";
        public const string keyFolderLocalApplicationData = "Local Application Data Folder";
        public const string keyFolderProgramFiles = "Program Files Folder";
        public const string keyFolderProgramFilesX86 = "Program Files (x86) Folder";
        public const string keyFolderSystemRoot = "System Root Folder";
        public const string keyFolderUsers = "Documents & Settings Folder";
        public const string keyFolderInternetCache = "Internet Cache Folder";
        public const string keyFolderLocalTemp = "Local Temp Folder";
        public const string keyFolderRootTemp = "Root Temp Folder";
        public const string keyFolderProgramData = "Program Data Folder";
        public const string keyFolderPublic = "Public Folder Folder";
        public const string keyCheckEnabledOnly = "Check Enabled Only";
        public const string keyCheckChildren = "Check Children";
        public const string keySuppressNotify = "Suppress Notify";
        public const string keySessionConfigPath = "Session Config Path";
        /// <summary>
        /// Static, so every BackupRules instance raises its notifications through one subscriber
        /// list.
        /// </summary>
        protected static BackupRulesEvents _events = new BackupRulesEvents();

        public static BackupRulesEvents Events
        {
            get { return _events; }
        }

        /// <summary>
        /// The last user, path, destination and category flag that MatchForBackup selected rules
        /// for. When all four equal the next call's values, the previous rule lists are reused
        /// instead of being searched again.
        /// </summary>
        private string _currentUser=string.Empty;
        private string _currentPath=string.Empty;
        private string _currentDestination=string.Empty;
        /// <summary>
        /// Null also serves as a request value meaning "both kinds of rule". MatchForBackup
        /// compares this field with the nullable != operator, so null and false count as different
        /// selections.
        /// </summary>
        private bool? _categoryBackup = null;
        /// <summary>
        /// Stored category rules. The outer key is the user name and the inner key is
        /// "sourcePath*destination". Both levels ignore case with the invariant culture.
        /// </summary>
        private Dictionary<string, Dictionary<string, BackupRule>> _categoryRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Stored folder rules, meaning non-category rules with an empty SourceFile. They are keyed
        /// like the category rules, so GetFolderRule can search either dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, BackupRule>> _folderRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Stored file rules, keyed "sourcePath*destination*sourceFile". Because the path part
        /// comes first, GetFileRules can find a folder's files with a prefix match.
        /// </summary>
        private Dictionary<string, Dictionary<string, BackupRule>> _fileRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Selection that MatchForBackup made for _currentPath. These lists are null until the
        /// first selection, and _currentFileRules stays null when only category rules were
        /// requested.
        /// </summary>
        private List<BackupRule> _currentFolderRules=null;
        private List<BackupRule> _currentUserFolderRules=null;
        private List<BackupRule> _currentFileRules=null;
        /// <summary>
        /// Retrieve-contents folders of all users, kept sorted with the default string comparer.
        /// Any path that starts with one of them is excluded explicitly before any rule is
        /// consulted.
        /// </summary>
        private List<string> _retrievedContents = new List<string>();
        /// <summary>
        /// Pending file/folder edits that are not yet written, keyed "path*destination*file". A
        /// folder edit has an empty file part, so its key ends with '*'.
        /// </summary>
        private Dictionary<string, BackupRule> _rulesUserCache = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Copies of stored rules that lie under a newly cached folder, carrying that folder's
        /// Include flags. CacheFileFolderApply merges them into _rulesUserCache so that they are
        /// written too.
        /// </summary>
        private Dictionary<string, BackupRule> _rulesUserCachePurge = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Pending edits indexed the way the stored-rule dictionaries are indexed, so GetFolderRule
        /// can search them. Folder edits use "path*destination" and file edits keep the three-part
        /// key.
        /// </summary>
        private Dictionary<string, BackupRule> _rulesBySourceDestinationCache = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Creates a new instance of the BackupRules class.
        /// </summary>
        public BackupRules() { LoadRules(); }

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public virtual void Dispose() { }

        private DataTable Snapshot() { return RulesManifest.Snapshot(); }

        #region Execute Rules

        /// <summary>
        /// Scans the user's stored rules for this single source and destination. It returns Enabled
        /// at the first rule that is loaded, enabled, has a destination, and whose IsCategoryRule
        /// equals bCategoryBackup. It returns Disabled when no such rule exists or when the reader
        /// is null.
        /// </summary>
        private Result IsBackupEnabledByUser(string user, string source, string destination, bool bCategoryBackup)
        {
            Result result = Result.Disabled;
            List<string> sources = new List<string>();
            sources.Add(source);
            using (IDataReader reader = RulesManifest.GetUserRules(user, sources.ToArray(), new string[] { destination }))
            {
                while (reader != null && reader.Read())
                {
                    BackupRule rule = new BackupRule(reader);
                    if (rule.IsLoaded && !string.IsNullOrEmpty(rule.Destination) && rule.Enabled)
                    {
                        if (bCategoryBackup && rule.IsCategoryRule)
                        {
                            result = Result.Enabled;
                            break;
                        }
                        else if (!bCategoryBackup && !rule.IsCategoryRule)
                        {
                            result = Result.Enabled;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads all four keys without checking whether they exist, then calls the overload above.
        /// </summary>
        private Result IsBackupEnabledByUser(WDCollections.IWDDictionary dictionary)
        {
            string user = dictionary[keyUser];
            string source = dictionary[keySource];
            string destination = dictionary[keyDestination];
            bool bCategoryBackup = dictionary[keyCategoryBackup];

            return IsBackupEnabledByUser(user, source, destination, bCategoryBackup);
        }

        /// <summary>
        /// Turns the user's backup to one destination on or off, with every manifest change inside
        /// one transaction. It returns Success after the commit. Any failure rolls back and
        /// rethrows, and ExecuteRule then logs it and returns Failed.
        /// </summary>
        private Result EnableBackupByUser(WDCollections.IWDDictionary dictionary)
        {
            Result result = Result.Failed;
            string user = dictionary[keyUser];
            string source = dictionary[keySource];
            string destination = dictionary[keyDestination];
            bool bCategoryBackup = dictionary[keyCategoryBackup];
            bool bEnabled = dictionary[keyEnabled];
            bool isScheduled = false;
            // keyScheduled is optional and defaults to false. keySessionConfigPath is read without
            // a check, even when the backup is being disabled.
            if (dictionary.ContainsKey(keyScheduled)) isScheduled = dictionary[keyScheduled];
            string configPath = dictionary[keySessionConfigPath];
            using (RulesManifest manifest = new RulesManifest())
            {
                try
                {
                    manifest.BeginTransaction();

                    if (bEnabled)
                    {
                        // Runs only when enabling, and before the enable loop below. Its last
                        // argument is the opposite of bCategoryBackup.
                        manifest.DisableToDestination(user, new string[] { source }, new string[] { destination }, !bCategoryBackup);
                    }

                    List<string> sources = new List<string>();
                    // An empty source stands for every file/folder source stored for this
                    // destination, but only for non-category backups. With a category backup and
                    // an empty source, the list stays empty, so nothing is enabled, yet the
                    // transaction still commits and returns Success.
                    if (!string.IsNullOrEmpty(source)) sources.Add(source);
                    else if (!bCategoryBackup)
                    {
                        sources.AddRange(RulesManifest.GetDestinationFileFolderSources(new string[] { destination }));
                    }

                    foreach (string path in sources)
                        manifest.EnableForSourceToDestination(user, new string[] { path }, new string[] { destination }, bEnabled, bCategoryBackup, isScheduled);

                    // set config path on source and destination rules
                    if (bEnabled)
                    {
                        // The session is used only to split the config path into tokens. The same
                        // tokens are then stored on both the source and the destination entry.
                        ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(configPath, string.Empty);
                        string[] tokens = session.Tokenize(configPath);
                        manifest.SetSessionConfigPath(new string[] { source }, tokens);
                        manifest.SetSessionConfigPath(new string[] { destination }, tokens);
                    }

                    manifest.CommitTransaction();
                    result = Result.Success;
                }
                catch (Exception ex)
                {
                    // Rolls back before rethrowing, so a partial disable/enable sequence is never
                    // committed.
                    if (manifest != null) manifest.RollbackTransaction();
                    throw ex;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns IncludedImplicit when the manifest has no stored category set for this
        /// user/source/destination. Otherwise it returns IncludedExplicit or ExcludedExplicit.
        /// Categories is combined with |= elsewhere, and HasFlag needs every requested bit: asking
        /// for Documents|Mail against a stored set of Documents gives ExcludedExplicit.
        /// </summary>
        private Result IsCategoryIncludedByUser(WDCollections.IWDDictionary dictionary)
        {
            Result result = Result.IncludedImplicit;

            string user = dictionary[keyUser];
            string source = dictionary[keySource];
            string destination = string.Empty;
            // keyDestination is optional here. Without it, the lookup passes an empty destination
            // string.
            if (dictionary.ContainsKey(keyDestination)) destination = dictionary[keyDestination];
            Categories category = (Categories)dictionary[keyCategory];

            bool bFound = false;
            Categories included = RulesManifest.GetCategories(user, new string[] { source }, new string[] { destination }, out bFound);
            if (bFound)
            {
                if (included.HasFlag(category)) result = Result.IncludedExplicit;
                else result = Result.ExcludedExplicit;
            }
            return result;
        }

        /// <summary>
        /// Finds the deepest rule covering a path by trying ever shorter token prefixes. With
        /// separator '\', tokens {"C:","A","B"} and destination "D:\" are tried as "C:\A\B\*D:\",
        /// then "C:\A\*D:\", then "C:\*D:\". folderRule is left null when nothing matches or tokens
        /// is empty.
        /// </summary>
        private void GetFolderRule(Dictionary<string,BackupRule> rules, string[] tokens, string destination, out BackupRule folderRule)
        {
            folderRule = null;
            int count = tokens.Length;
            while (count > 0)
            {
                StringBuilder sbPath = new StringBuilder();
                for (int i = 0; i < count; ++i)
                {
                    // Every token, including the last, is followed by the separator. A stored
                    // SourcePath therefore matches only if it also ends with a separator.
                    sbPath.Append(tokens[i]).Append(System.IO.Path.DirectorySeparatorChar);
                }
                // The count is decremented before the lookup, so the next pass of the loop builds
                // a prefix one token shorter.
                --count;
                string key=string.Format("{0}*{1}",sbPath.ToString(),destination);
                if (rules.ContainsKey(key))
                {
                    folderRule = rules[key];
                    break;
                }
            }
        }

        /// <summary>
        /// Judges a path only against the given rule dictionary. The deepest matching folder entry
        /// decides the result, and ExcludedImplicit is returned when no entry covers the path.
        /// SetRules uses this with its index of stored folder rules to decide which rules are
        /// redundant.
        /// </summary>
        private Result MatchForPurge(ValteFen.Factories.ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ValteFen.Functions.ItemAttributes attributes, string destination, Dictionary<string, BackupRule> rules)
        {
            Result result = Result.ExcludedImplicit;
            BackupRule rule = null;
            GetFolderRule(rules, sourcePathTokens, destination, out rule);
            if (rule != null) result = rule.MatchForBackup(session, sourcePath, sourcePathTokens, sourceFile, attributes, destination);
            return result;
        }

        /// <summary>
        /// Searches the pending-edit index, so the list holds either no rule or the single deepest
        /// pending folder rule for these tokens and this destination.
        /// </summary>
        private void GetUserFolderRules(string[] sourcePathTokens, string destination, out List<BackupRule> rules)
        {
            rules = new List<BackupRule>();
            BackupRule rule=null;
            GetFolderRule(_rulesBySourceDestinationCache, sourcePathTokens, destination, out rule);
            if (rule != null) rules.Add(rule);
        }

        /// <summary>
        /// categoryBackup null searches both kinds of rule, true searches only category rules, and
        /// false searches only folder rules. An empty user scans every user's dictionaries and can
        /// return one deepest rule per user per kind. Category rules are always added before folder
        /// rules, and that order matters because MatchForBackup stops at the first rule that
        /// includes the item.
        /// </summary>
        private void GetFolderRules(string user, string[] pathTokens, string destination, bool? categoryBackup, out List<BackupRule> rules)
        {
            rules = new List<BackupRule>();

            if (string.IsNullOrEmpty(user))
            {
                if (!categoryBackup.HasValue || categoryBackup.Value)
                {
                    foreach (KeyValuePair<string,Dictionary<string,BackupRule>> category in _categoryRulesByUserBySourceDestinationBackup)
                    {
                        BackupRule rule=null;
                        GetFolderRule(category.Value, pathTokens, destination, out rule);
                        if (rule!=null) rules.Add(rule);
                    }
                }
                
                if (!categoryBackup.HasValue || !categoryBackup.Value)
                {
                    foreach (KeyValuePair<string, Dictionary<string, BackupRule>> folders in _folderRulesByUserBySourceDestinationBackup)
                    {
                        BackupRule rule = null;
                        GetFolderRule(folders.Value, pathTokens, destination, out rule);
                        if (rule != null) rules.Add(rule);
                    }
                }
            }
            else
            {
                if (!categoryBackup.HasValue || categoryBackup.Value)
                {
                    if (_categoryRulesByUserBySourceDestinationBackup.ContainsKey(user))
                    {
                        Dictionary<string, BackupRule> category = _categoryRulesByUserBySourceDestinationBackup[user];
                        BackupRule rule = null;
                        GetFolderRule(category, pathTokens, destination, out rule);
                        if (rule != null) rules.Add(rule);
                    }
                }
                
                if (!categoryBackup.HasValue || !categoryBackup.Value)
                {
                    if (_folderRulesByUserBySourceDestinationBackup.ContainsKey(user))
                    {
                        Dictionary<string, BackupRule> folders = _folderRulesByUserBySourceDestinationBackup[user];
                        BackupRule rule = null;
                        GetFolderRule(folders, pathTokens, destination, out rule);
                        if (rule != null) rules.Add(rule);
                    }
                }
            }
        }

        /// <summary>
        /// Selects file rules whose key starts with "path*destination", that is, files stored
        /// directly in this folder for this destination. An empty user searches all users.
        /// MatchForBackup later checks the file and folder names again for each returned rule.
        /// </summary>
        private void GetFileRules(string user, string path, string destination, out List<BackupRule> rules)
        {
            string key = string.Format("{0}*{1}", path, destination);
            rules = new List<BackupRule>();

            if (string.IsNullOrEmpty(user))
            {
                foreach (KeyValuePair<string, Dictionary<string, BackupRule>> files in _fileRulesByUserBySourceDestinationBackup)
                {
                    foreach (KeyValuePair<string, BackupRule> file in files.Value)
                    {
                        if (file.Key.StartsWith(key, StringComparison.InvariantCultureIgnoreCase))
                        {
                            rules.Add(file.Value);
                        }
                    }
                }
            }
            else if (_fileRulesByUserBySourceDestinationBackup.ContainsKey(user))
            {
                Dictionary<string, BackupRule> files = _fileRulesByUserBySourceDestinationBackup[user];
                foreach (KeyValuePair<string, BackupRule> file in files)
                {
                    if (file.Key.StartsWith(key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rules.Add(file.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Turns an excluded result into ExcludedWithChildrenIncluded when some rule below the path
        /// includes something, so the folder still has to be descended into. The stored rules are
        /// scanned only when no pending edit exists for this exact item. Pending edits are then
        /// always scanned as well. Results that are not exclusions come back unchanged.
        /// </summary>
        private Result IsExcludedWithChildrenIncluded(string user, string path, string file, string destination, Result current)
        {
            Result result = current;
            string key = string.Format("{0}*{1}*{2}", path, destination, file);
            if (!_rulesUserCache.ContainsKey(key))
            {
                if (Result.ExcludedImplicit == result || Result.ExcludedExplicit == result)
                {
                    if (_folderRulesByUserBySourceDestinationBackup.ContainsKey(user))
                    {
                        Dictionary<string, BackupRule> folders = _folderRulesByUserBySourceDestinationBackup[user];
                        foreach (KeyValuePair<string, BackupRule> folder in folders)
                        {
                            string[] tokens = folder.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                            // Folder keys split on '*' into a path and a destination. A folder
                            // rule counts only if its path is strictly longer than this one and
                            // starts with it. For example, with path "C:\A\", the key
                            // "C:\A\B\*D:\" gives "C:\A\B\", which is longer and has the prefix
                            // "C:\A\". The destination comparison ignores case, but the prefix
                            // comparison does not.
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length > path.Length && string.Compare(tokens[0].Substring(0, path.Length),path)==0)
                            {
                                if (folder.Value.Include || folder.Value.IncludeSubDirectories)
                                {
                                    result = Result.ExcludedWithChildrenIncluded;
                                    break;
                                }
                            }
                        }
                    }
                    if (Result.ExcludedImplicit == result || Result.ExcludedExplicit == result)
                    {
                        if (_fileRulesByUserBySourceDestinationBackup.ContainsKey(user))
                        {
                            Dictionary<string, BackupRule> files = _fileRulesByUserBySourceDestinationBackup[user];
                            foreach (KeyValuePair<string, BackupRule> f in files)
                            {
                                string[] tokens = f.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                                // For file rules, the length check is >= instead of >, because a
                                // file stored directly in this folder has exactly the same path.
                                if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length >= path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0)
                                {
                                    if (f.Value.Include || f.Value.IncludeSubDirectories)
                                    {
                                        result = Result.ExcludedWithChildrenIncluded;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Pending edits are checked even when the stored scan was skipped. A pending folder
            // edit for this same path has a path of equal length, fails the strict > check in the
            // folder branch, and so does not count as a child.
            if (Result.ExcludedImplicit == result || Result.ExcludedExplicit == result)
            {
                if (_rulesUserCache.Count > 0)
                {
                    foreach (KeyValuePair<string, BackupRule> cache in _rulesUserCache)
                    {
                        string[] tokens = cache.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                        if (!string.IsNullOrEmpty(cache.Value.SourceFile))
                        {
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length >= path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0)
                            {
                                if (cache.Value.Include || cache.Value.IncludeSubDirectories)
                                {
                                    result = Result.ExcludedWithChildrenIncluded;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length > path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0)
                            {
                                if (cache.Value.Include || cache.Value.IncludeSubDirectories)
                                {
                                    result = Result.ExcludedWithChildrenIncluded;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The mirror of IsExcludedWithChildrenIncluded. An included result becomes
        /// IncludedWithChildrenExcluded when any rule below the path has Include false. Only
        /// Include is checked here, not IncludeSubDirectories, and the same length rules apply:
        /// strictly longer paths for folders, equal or longer for files.
        /// </summary>
        private Result IsIncludedWithChildrenExcluded(string user, string path, string file, string destination,Result current)
        {
            Result result = current;
            string key = string.Format("{0}*{1}*{2}", path, destination, file);
            if (!_rulesUserCache.ContainsKey(key))
            {
                if (Result.IncludedImplicit == result || Result.IncludedExplicit == result)
                {
                    if (_folderRulesByUserBySourceDestinationBackup.ContainsKey(user))
                    {
                        Dictionary<string, BackupRule> folders = _folderRulesByUserBySourceDestinationBackup[user];
                        foreach (KeyValuePair<string,BackupRule> folder in folders)
                        {
                            string[] tokens = folder.Key.Split(new char[]{'*'}, StringSplitOptions.RemoveEmptyEntries);
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length > path.Length && string.Compare(tokens[0].Substring(0, path.Length),path) == 0 && !folder.Value.Include)
                            {
                                result = Result.IncludedWithChildrenExcluded;
                                break;
                            }
                        }
                    }
                    if (Result.IncludedImplicit == result || Result.IncludedExplicit == result)
                    {
                        if (_fileRulesByUserBySourceDestinationBackup.ContainsKey(user))
                        {
                            Dictionary<string, BackupRule> files = _fileRulesByUserBySourceDestinationBackup[user];
                            foreach (KeyValuePair<string, BackupRule> f in files)
                            {
                                string[] tokens = f.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                                if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length >= path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0 && !f.Value.Include)
                                {
                                    result = Result.IncludedWithChildrenExcluded;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            if (Result.IncludedImplicit == result || Result.IncludedExplicit == result)
            {
                if (_rulesUserCache.Count > 0)
                {
                    foreach (KeyValuePair<string, BackupRule> cache in _rulesUserCache)
                    {
                        string[] tokens = cache.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                        if (!string.IsNullOrEmpty(cache.Value.SourceFile))
                        {
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length >= path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0 && !cache.Value.Include)
                            {
                                result = Result.IncludedWithChildrenExcluded;
                                break;
                            }
                        }
                        else
                        {
                            if (tokens.Length >= 2 && string.Compare(tokens[1], destination, true) == 0 && tokens[0].Length > path.Length && string.Compare(tokens[0].Substring(0, path.Length), path) == 0 && !cache.Value.Include)
                            {
                                result = Result.IncludedWithChildrenExcluded;
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive prefix test against every retrieve-contents folder, stopping at the
        /// first match. CreateExcludedRetrivedContentsRule never stores an empty folder, so an
        /// empty entry cannot cause every path to match.
        /// </summary>
        private bool PathInRetrieveContents(string path)
        {
            bool result = false;
            foreach (string content in _retrievedContents)
            {
                if (path.StartsWith(content, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Decides one item in stages, and each later stage can overwrite the result of an earlier
        /// one. The stages are: the early exits, the deepest folder/category rules, file rules for
        /// this exact file, optional child checks, and finally pending edits. A matching file rule
        /// therefore beats a folder rule, and a pending edit for the exact item beats both.
        /// </summary>
        private Result MatchForBackup(ValteFen.Factories.ISession session, string user, string sourcePath, string[] sourcePathTokens, string sourceFile, ValteFen.Functions.ItemAttributes attributes, string destination, bool? categoryBackup, bool checkEnabledOnly, bool checkChildren)
        {
            Result result = Result.ExcludedImplicit;
            // An empty path is never backed up. The blacklist and the rules are not consulted for
            // it.
            if (string.IsNullOrEmpty(sourcePath)) return result;

            // Retrieve-contents folders are checked before the blacklist and count as explicit
            // exclusions. Blacklisted items count as implicit exclusions.
            if (PathInRetrieveContents(sourcePath)) return Result.ExcludedExplicit;
            if (IsBlacklisted(sourcePath, sourceFile, attributes)) return Result.ExcludedImplicit;

            // The rule lists are selected again only when the user, path, destination (all
            // compared ignoring case) or the category flag changes. Consecutive files in the same
            // folder therefore reuse the lists already selected.
            if (string.Compare(user, _currentUser, true) != 0 || string.Compare(sourcePath, _currentPath, true) != 0 || string.Compare(destination, _currentDestination, true) != 0 || categoryBackup != _categoryBackup)
            {
                _currentFileRules = null;
                _currentUserFolderRules = null;
                GetFolderRules(user, sourcePathTokens, destination, categoryBackup, out _currentFolderRules);
                // File rules are selected only when the caller did not ask for category rules
                // alone.
                if (!categoryBackup.HasValue || !categoryBackup.Value)
                {
                    GetFileRules(user, sourcePath, destination, out _currentFileRules);
                }
                _currentPath = sourcePath;
                _currentDestination = destination;
                _currentUser = user;
                _categoryBackup = categoryBackup;
                // Pending folder rules are looked up only if pending edits exist when the
                // selection is made. Otherwise _currentUserFolderRules stays null.
                if(_rulesUserCache.Count>0) GetUserFolderRules(sourcePathTokens, destination, out _currentUserFolderRules);
            }

            if (_currentFolderRules != null)
            {
                foreach (BackupRule rule in _currentFolderRules)
                {
                    // With checkEnabledOnly, disabled rules are skipped entirely and leave the
                    // result unchanged.
                    if (checkEnabledOnly && !rule.Enabled) continue;
                    result = rule.MatchForBackup(session, sourcePath, sourcePathTokens, sourceFile, attributes, destination);
                    // The loop stops at the first include. Without one, the result of the last
                    // rule evaluated is kept.
                    if (Result.IncludedImplicit == result || Result.IncludedExplicit == result) break;
                }
            }

            if (!string.IsNullOrEmpty(sourceFile) && _currentFileRules != null)
            {
                foreach (BackupRule rule in _currentFileRules)
                {
                    if (checkEnabledOnly && !rule.Enabled) continue;
                    // GetFileRules matched only by prefix, so the file name and the folder are
                    // compared again here, ignoring case, before the rule is allowed to decide.
                    if (!string.IsNullOrEmpty(rule.SourceFile) && string.Compare(rule.SourceFile, sourceFile, true) == 0 && string.Compare(rule.SourcePath, sourcePath, true) == 0)
                    {
                        result = rule.MatchForBackup(session, sourcePath, sourcePathTokens, sourceFile, attributes, destination);
                        if (Result.IncludedImplicit == result || Result.IncludedExplicit == result) break;
                    }
                }
            }

            // The excluded check runs first. If it turns the result into
            // ExcludedWithChildrenIncluded, the included check no longer applies, because that
            // result is neither IncludedImplicit nor IncludedExplicit.
            if (checkChildren)
            {
                if (Result.ExcludedImplicit == result || Result.ExcludedExplicit == result)
                {
                    result = IsExcludedWithChildrenIncluded(user, sourcePath, sourceFile, destination, result);
                }
                if (Result.IncludedImplicit == result || Result.IncludedExplicit == result)
                {
                    result = IsIncludedWithChildrenExcluded(user, sourcePath, sourceFile, destination, result);
                }
            }

            // Pending edits are overlaid last, so the user sees the effect of unsaved changes
            // before they are applied.
            if (_rulesUserCache.Count > 0)
            {
                string key = string.Format("{0}*{1}*{2}", sourcePath, destination, sourceFile);
                // A pending edit for exactly this path, destination and file replaces every
                // earlier result. Folders use an empty file part in this key.
                if (_rulesUserCache.ContainsKey(key))
                {
                    BackupRule cache = _rulesUserCache[key];
                    result = cache.MatchForBackup(session, sourcePath, sourcePathTokens, sourceFile, attributes, destination);
                }
                else if (_currentUserFolderRules != null)
                {
                    foreach (BackupRule rule in _currentUserFolderRules)
                    {
                        if (checkEnabledOnly && !rule.Enabled) continue;
                        // Only pending folder rules are evaluated in this loop. For any other
                        // entry the previous result stays and is then tested by the break below.
                        if (string.IsNullOrEmpty(rule.SourceFile))
                        {
                            result = rule.MatchForBackup(session, sourcePath, sourcePathTokens, sourceFile, attributes, destination);
                        }
                        if (Result.IncludedImplicit == result || Result.IncludedExplicit == result) break;
                    }
                }
                // The child checks run again because the pending overlay may have changed the
                // result since the earlier checks.
                if (checkChildren)
                {
                    if (Result.ExcludedImplicit == result || Result.ExcludedExplicit == result)
                    {
                        result = IsExcludedWithChildrenIncluded(user, sourcePath, sourceFile, destination, result);
                    }
                    if (Result.IncludedImplicit == result || Result.IncludedExplicit == result)
                    {
                        result = IsIncludedWithChildrenExcluded(user, sourcePath, sourceFile, destination, result);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the single source and destination in arrays and reduces the manifest's answer to
        /// Enabled or Disabled. All four keys must be present.
        /// </summary>
        private Result IsScheduledByUser(WDCollections.IWDDictionary dictionary)
        {
            string user = dictionary[keyUser];
            string source = dictionary[keySource];
            string destination = dictionary[keyDestination];
            bool bCategoryBackup = dictionary[keyCategoryBackup];
            List<string> sources = new List<string>();
            sources.Add(source);
            List<string> destinations = new List<string>();
            destinations.Add(destination);

            if (RulesManifest.IsScheduledByUser(user, sources.ToArray(), destinations.ToArray(), bCategoryBackup)) return Result.Enabled;
            else return Result.Disabled;
        }

        /// <summary>
        /// When the Directory attribute is set, the file stays empty, so the item is matched as a
        /// folder and keyFile is never read. The optional flags keyCategoryBackup,
        /// keyCheckEnabledOnly and keyCheckChildren default to false.
        /// </summary>
        private Result IsIncludedByUser(WDCollections.IWDDictionary dictionary)
        {
            string user = dictionary[keyUser];
            string path = dictionary[keyPath];
            string file = string.Empty;
            string destination = dictionary[keyDestination];
            ValteFen.Functions.ItemAttributes attributes = (ValteFen.Functions.ItemAttributes)dictionary[keyAttributes];
            if (!attributes.HasFlag(ValteFen.Functions.ItemAttributes.Directory)) file = dictionary[keyFile];
            bool categoryBackup = false;
            if (dictionary.ContainsKey(keyCategoryBackup)) categoryBackup = (bool)dictionary[keyCategoryBackup];
            bool checkEnabledOnly = false;
            if (dictionary.ContainsKey(keyCheckEnabledOnly)) checkEnabledOnly = (bool)dictionary[keyCheckEnabledOnly];
            bool checkChildren = false;
            if (dictionary.ContainsKey(keyCheckChildren)) checkChildren = (bool)dictionary[keyCheckChildren];

            // A session is created for the path only to split it into the tokens that
            // GetFolderRule builds its prefixes from.
            ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(path, string.Empty);
            string[] pathTokens = session.Tokenize(path);

            return MatchForBackup(session, user, path, pathTokens, file, attributes, destination, categoryBackup, checkEnabledOnly, checkChildren);
        }

        /// <summary>
        /// Stores a category rule for the user plus rules for a fixed set of profile and system
        /// folders, but only those folders that lie under the session's BasePath. Everything is
        /// written in one transaction. Any error is logged and returns Failed.
        /// </summary>
        private Result SetCategoryRule(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                bool isScheduled = false;
                if (dictionary.ContainsKey(keyScheduled)) isScheduled = dictionary[keyScheduled];
                string user = dictionary[keyUser];
                string sourcePath = dictionary[keyPath];
                string destination = string.Empty;
                if (dictionary.ContainsKey(keyDestination)) destination = dictionary[keyDestination];
                // keyFile is removed from the caller's dictionary itself before CreateCategoryRule
                // reads it, so the caller sees that key disappear.
                dictionary.RemoveKey(keyFile);
                Categories include = (Categories)dictionary[keyIncludedCategories];
                
                string currentCulture = dictionary[keyFolderCurrentUser];
                string applicationData = dictionary[keyFolderApplicationData];
                string localApplicationData = dictionary[keyFolderLocalApplicationData];
                string programFiles = dictionary[keyFolderProgramFiles];
                // keyFolderProgramFilesX86 is optional and defaults to empty. The other folder
                // keys are read without a check.
                string programFilesX86=string.Empty;
                if(dictionary.ContainsKey(keyFolderProgramFilesX86))
                    programFilesX86 = dictionary[keyFolderProgramFilesX86];
                string windir = dictionary[keyFolderSystemRoot];
                string usersdir = dictionary[keyFolderUsers];
                string temp = dictionary[keyFolderLocalTemp];
                string cookies = dictionary[keyFolderRootTemp];
                string winData = dictionary[keyFolderProgramData];
                string publicFolder = dictionary[keyFolderPublic];
                string cache = dictionary[keyFolderInternetCache];

                ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(sourcePath, string.Empty);
                // Only folders whose text starts with this base path, ignoring case, receive extra
                // rules below.
                string NASpath = session.BasePath;

                // These paths are built by plain concatenation, so the base folder values must
                // already end with a backslash. For example, a local application data value of
                // "X\" gives "X\Identities\".
                string emailOutlookSettings = localApplicationData + "Microsoft\\Outlook\\";
                string emailOutlook = localApplicationData + "Identities\\";
                string emailWindowsMail = localApplicationData + "Microsoft\\Windows Mail\\";
                string emailLiveMail = localApplicationData + "Microsoft\\Windows Live Mail\\";
                string emailThunderbird = applicationData + "Thunderbird\\Profiles\\";
                string emailFirefox = applicationData + "Firefox\\Profiles\\";
                string internetClr = applicationData + "Microsoft\\Clr Security Config\\";

                // Folders in pathsWithExcludedFiles get rules that include the folder and its
                // subfolders. Folders in pathsWithExcludedFolders get rules that exclude them.
                List<string> pathsWithExcludedFiles = new List<string>();
                List<string> pathsWithExcludedFolders = new List<string>();
                if (currentCulture.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(currentCulture);
                if (publicFolder.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(publicFolder);
                if (emailOutlookSettings.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailOutlookSettings);
                if (emailOutlook.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailOutlook);
                if (emailWindowsMail.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailWindowsMail);
                if (emailLiveMail.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailLiveMail);
                if (emailThunderbird.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailThunderbird);
                if (emailFirefox.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFiles.Add(emailFirefox);
                if(programFiles.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(programFiles);
                if(programFilesX86.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(programFilesX86);
                if (windir.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(windir);
                if(usersdir.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(usersdir);
                if(temp.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(temp);
                if(cookies.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(cookies);
                if(winData.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(winData);
                if (cache.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(cache);
                if(localApplicationData.StartsWith(NASpath,StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(localApplicationData);
                if (internetClr.StartsWith(NASpath, StringComparison.InvariantCultureIgnoreCase)) pathsWithExcludedFolders.Add(internetClr);

                // The enabled check looks at the base path itself and asks about category rules
                // whenever the base path is non-empty. Every rule written below then carries this
                // one enabled value.
                bool isEnabled = Result.Enabled == IsBackupEnabledByUser(user, NASpath, destination, !string.IsNullOrEmpty(NASpath));

                BackupRule rule = new BackupRule();
                rule.CreateCategoryRule(dictionary);
                rule.Enabled = isEnabled;

                using (RulesManifest manifest = new RulesManifest())
                {
                    try
                    {
                        manifest.BeginTransaction();
                        // The new category rule is written first and in the same transaction as
                        // the folder rules, so either all of them are stored or none.
                        manifest.SetRule(user, session.Tokenize(rule.SourcePath), new string[] { rule.Destination }, rule.SourceFile, rule.IsCategoryRule, rule.Include, rule.IncludeSubDirectories, rule.IgnoreBlacklist, (int)rule.IncludedCategories, rule.Enabled, isScheduled);

                        foreach (string path in pathsWithExcludedFiles)
                        {
                            session = ValteFen.Factories.SessionFactory.GetSession(path, string.Empty);
                            // Category rules that include both the folder and its subfolders, do
                            // not ignore the blacklist, and use the included categories taken from
                            // the dictionary.
                            manifest.SetRule(user, session.Tokenize(path), new string[] { destination }, string.Empty, true, true, true, false, (int)include, isEnabled, isScheduled);
                        }

                        foreach (string path in pathsWithExcludedFolders)
                        {
                            session = ValteFen.Factories.SessionFactory.GetSession(path, string.Empty);
                            // Category rules with include and include-subfolders both false, so
                            // these folders are excluded for this destination.
                            manifest.SetRule(user, session.Tokenize(path), new string[] { destination }, string.Empty, true, false, false, false, (int)include, isEnabled, isScheduled);
                        }

                        manifest.CommitTransaction();
                    }
                    catch
                    {
                        // Rolls back and rethrows. The outer catch then logs the error and returns
                        // Failed.
                        if (manifest != null) manifest.RollbackTransaction();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("SetCategoryRule", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Sorts each row into its user's category, folder or file dictionary. All three inner
        /// dictionaries are created for every user that appears, even if only one of them gets a
        /// rule, so later ContainsKey(user) checks behave the same for all three. A later row with
        /// the same key replaces an earlier one.
        /// </summary>
        private void LoadRules(IDataReader reader)
        {
            while (reader.Read())
            {
                BackupRule rule = new BackupRule(reader);
                if (!_categoryRulesByUserBySourceDestinationBackup.ContainsKey(rule.User)) _categoryRulesByUserBySourceDestinationBackup[rule.User] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
                if (!_fileRulesByUserBySourceDestinationBackup.ContainsKey(rule.User)) _fileRulesByUserBySourceDestinationBackup[rule.User] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
                if (!_folderRulesByUserBySourceDestinationBackup.ContainsKey(rule.User)) _folderRulesByUserBySourceDestinationBackup[rule.User] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
                // The category test comes first, so a category rule goes into the category
                // dictionary even if it has a file name.
                if (rule.IsCategoryRule)
                {
                    string key = string.Format("{0}*{1}", rule.SourcePath, rule.Destination);
                    _categoryRulesByUserBySourceDestinationBackup[rule.User][key] = rule;
                }
                else if (string.IsNullOrEmpty(rule.SourceFile))
                {
                    string key = string.Format("{0}*{1}", rule.SourcePath, rule.Destination);
                    _folderRulesByUserBySourceDestinationBackup[rule.User][key] = rule;
                }
                else
                {
                    string key = string.Format("{0}*{1}*{2}", rule.SourcePath, rule.Destination, rule.SourceFile);
                    _fileRulesByUserBySourceDestinationBackup[rule.User][key] = rule;
                }
            }
        }

        /// <summary>
        /// Adds the user's retrieve-contents folder to the sorted list at its insertion point and
        /// skips it when it is already present. The comparison is case-sensitive, so the same
        /// folder written in two different cases would be stored twice.
        /// </summary>
        private void CreateExcludedRetrivedContentsRule(string user)
        {
            string folder = RulesManifest.GetRetrieveContentsFolder(user);
            if (!string.IsNullOrEmpty(folder))
            {
                int index = _retrievedContents.BinarySearch(folder);
                if (index < 0) _retrievedContents.Insert(~index, folder);
            }
        }

        /// <summary>
        /// Loads the rules.
        /// </summary>
        public void LoadRules()
        {
            // Fresh dictionaries replace the old ones, so rules removed from the manifest also
            // disappear from memory. The pending-edit caches and the current selection fields are
            // left as they are.
            _categoryRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
            _folderRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
            _fileRulesByUserBySourceDestinationBackup = new Dictionary<string, Dictionary<string, BackupRule>>(StringComparer.InvariantCultureIgnoreCase);
            _retrievedContents = new List<string>();

            using (IDataReader reader = RulesManifest.GetRules())
            {
                LoadRules(reader);
            }

            // build the list of content retrieval folders that should be excluded from backup.
            string[] users = RulesManifest.GetUsers();
            // The exclusion list is rebuilt from every user's retrieve-contents folder, not only
            // from users who have rules.
            foreach (string user in users) CreateExcludedRetrivedContentsRule(user);
        }

        /// <summary>
        /// Replaces one user's three dictionaries with that user's rules read from the manifest. It
        /// adds the user's retrieve-contents folder to the existing list without clearing the list
        /// first.
        /// </summary>
        private void LoadUserRules(string user)
        {
            _categoryRulesByUserBySourceDestinationBackup[user] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
            _fileRulesByUserBySourceDestinationBackup[user] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
            _folderRulesByUserBySourceDestinationBackup[user] = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);

            using (IDataReader reader = RulesManifest.GetUserFileFolderRules(user))
            {
                LoadRules(reader);
            }

            CreateExcludedRetrivedContentsRule(user);
        }

        /// <summary>
        /// When a folder edit is cached, this drops older pending edits beneath it: file edits in
        /// the folder or below, and folder edits strictly below. The new folder edit has a path of
        /// equal length and an empty file, so it survives. A file edit removes nothing.
        /// </summary>
        private void PurgeCache(BackupRule ruleSrc)
        {
            if (string.IsNullOrEmpty(ruleSrc.SourceFile))
            {
                int length = ruleSrc.SourcePath.Length;
                List<BackupRule> found = new List<BackupRule>();
                foreach (KeyValuePair<string, BackupRule> rule in _rulesUserCache)
                {
                    string[] tokens = rule.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!string.IsNullOrEmpty(rule.Value.SourceFile))
                    {
                        if (tokens.Length >= 2 && string.Compare(tokens[1], ruleSrc.Destination, true) == 0 && tokens[0].Length >= length && string.Compare(tokens[0].Substring(0, length), ruleSrc.SourcePath) == 0)
                        {
                            found.Add(rule.Value);
                        }
                    }
                    else
                    {
                        if (tokens.Length >= 2 && string.Compare(tokens[1], ruleSrc.Destination, true) == 0 && tokens[0].Length > length && string.Compare(tokens[0].Substring(0, length), ruleSrc.SourcePath) == 0)
                        {
                            found.Add(rule.Value);
                        }
                    }
                }
                foreach (BackupRule rule in found)
                {
                    // Builds the same three-part key that was used when the edit was cached, so
                    // the entry is removed from both the pending map and the purge queue.
                    string key = string.Format("{0}*{1}*{2}", rule.SourcePath, rule.Destination, rule.SourceFile);
                    _rulesUserCache.Remove(key);
                    _rulesUserCachePurge.Remove(key);
                    // Folder edits were also indexed under "path*destination", so that entry is
                    // removed from the index as well.
                    if (string.IsNullOrEmpty(rule.SourceFile))
                    {
                        key = string.Format("{0}*{1}", rule.SourcePath, rule.Destination);
                        _rulesBySourceDestinationCache.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// For a cached folder edit, copies every stored folder rule strictly below it and every
        /// stored file rule in or below it, for the same destination. The copies get the new
        /// folder's Include and IncludeSubDirectories values and are queued in
        /// _rulesUserCachePurge, which means applying the folder edit also rewrites its
        /// descendants. A file edit queues nothing.
        /// </summary>
        private void CacheExistingForPurge(BackupRule ruleSrc)
        {
            // LoadUserRules creates all three dictionaries for the user, so the file-dictionary
            // lookup below cannot miss even when the user has no stored rules.
            if (!_folderRulesByUserBySourceDestinationBackup.ContainsKey(ruleSrc.User)) LoadUserRules(ruleSrc.User);

            int length = ruleSrc.SourcePath.Length;
            List<BackupRule> found = new List<BackupRule>();

            Dictionary<string, BackupRule> folders = _folderRulesByUserBySourceDestinationBackup[ruleSrc.User];
            if (folders != null && string.IsNullOrEmpty(ruleSrc.SourceFile))
            {
                foreach (KeyValuePair<string, BackupRule> folder in folders)
                {
                    string[] tokens = folder.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 && string.Compare(tokens[1], ruleSrc.Destination, true) == 0 && tokens[0].Length > length && string.Compare(tokens[0].Substring(0, length), ruleSrc.SourcePath) == 0)
                    {
                        found.Add(folder.Value);
                    }
                }
            }

            Dictionary<string, BackupRule> files = _fileRulesByUserBySourceDestinationBackup[ruleSrc.User];
            if (files != null && string.IsNullOrEmpty(ruleSrc.SourceFile))
            {
                foreach (KeyValuePair<string, BackupRule> f in files)
                {
                    string[] tokens = f.Key.Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2 && string.Compare(tokens[1], ruleSrc.Destination, true) == 0 && tokens[0].Length >= length && string.Compare(tokens[0].Substring(0, length), ruleSrc.SourcePath) == 0)
                    {
                        found.Add(f.Value);
                    }
                }
            }

            foreach (BackupRule rule in found)
            {
                // The copy constructor is used so that changing Include does not alter the rule
                // objects held in the loaded dictionaries.
                BackupRule r = new BackupRule(rule);
                r.Include = ruleSrc.Include;
                r.IncludeSubDirectories = ruleSrc.IncludeSubDirectories;
                string key = string.Format("{0}*{1}*{2}", r.SourcePath, r.Destination, r.SourceFile);
                _rulesUserCachePurge[key] = r;
            }
        }

        /// <summary>
        /// Stores the edit in the pending map and in the index, then purges older pending edits
        /// beneath it, then queues copies of the stored rules beneath it. Purging comes first so
        /// that edits from earlier calls cannot survive underneath a newer folder edit.
        /// </summary>
        private Result CacheSetFileFolderRule(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                BackupRule rule = new BackupRule();
                rule.CreateFileFolderRule(dictionary);
                string key = string.Format("{0}*{1}*{2}", rule.SourcePath, rule.Destination, rule.SourceFile);
                _rulesUserCache[key] = rule;

                // Folder edits are indexed by "path*destination" so GetFolderRule can find them.
                // File edits keep the three-part key.
                if (string.IsNullOrEmpty(rule.SourceFile))
                {
                    key = string.Format("{0}*{1}", rule.SourcePath, rule.Destination);
                }
                _rulesBySourceDestinationCache[key] = rule;

                PurgeCache(rule);

                CacheExistingForPurge(rule);
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("CacheSetFileFolderRule", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }
        
        /// <summary>
        /// Removes the last token. For example, {"C:","A","B"} gives {"C:","A"} and the parent
        /// "C:\A\". With one token, or none (the loop bound is then -1), the parent is empty and
        /// the returned array is empty.
        /// </summary>
        private string[] GetParentPath(string[] tokens, out string parent)
        {
            parent = string.Empty;
            List<string> plist = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0, count = tokens.Length - 1; i < count; ++i)
            {
                plist.Add(tokens[i]);
                sb.AppendFormat("{0}{1}", tokens[i], System.IO.Path.DirectorySeparatorChar);
            }
            parent = sb.ToString();
            return plist.ToArray();
        }

        /// <summary>
        /// Writes every pending rule, then reads the user's stored file/folder rules and removes
        /// those that the rules above them already decide, all in one transaction. The three caches
        /// are cleared only after the commit. After a failure the caches are kept, so the user can
        /// still retry or revert.
        /// </summary>
        private void SetRules(List<BackupRule> rules, string user, bool isScheduled)
        {
            using (RulesManifest manifest = new RulesManifest())
            {
                try
                {
                    manifest.BeginTransaction();

                    foreach (BackupRule rule in rules)
                    {
                        ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(rule.SourcePath, string.Empty);
                        string[] tokens = session.Tokenize(rule.SourcePath);
                        // The enabled check is made against the first token, the root of the
                        // source path, and not against the full path.
                        string path = tokens[0];
                        if (rule.IsCategoryRule)
                        {
                            // Enabled is only ever set to true here. When the check fails, a
                            // pending rule keeps the Enabled value it already had.
                            if (IsBackupEnabledByUser(user, path, rule.Destination, true) == Result.Enabled) rule.Enabled = true;
                        }
                        else
                        {
                            if (IsBackupEnabledByUser(user, path, rule.Destination, false) == Result.Enabled) rule.Enabled = true;
                        }
                        manifest.SetRule(rule.User, session.Tokenize(rule.SourcePath), new string[] { rule.Destination }, rule.SourceFile, rule.IsCategoryRule, rule.Include, rule.IncludeSubDirectories, rule.IgnoreBlacklist, (int)rule.IncludedCategories, rule.Enabled, isScheduled);
                    }
                    List<BackupRule> purgeFileFolderRules = new List<BackupRule>();
                    // Index of the user's stored folder rules, keyed "path*destination" like
                    // _folderRulesByUserBySourceDestinationBackup. MatchForPurge searches this
                    // index below.
                    Dictionary<string, BackupRule> filegone = new Dictionary<string, BackupRule>(StringComparer.InvariantCultureIgnoreCase);
                    using (IDataReader reader = RulesManifest.GetUserFileFolderRules(user))
                    {
                        while (reader != null && reader.Read())
                        {
                            BackupRule folderRule = new BackupRule(reader);
                            if (!folderRule.IsCategoryRule)
                            {
                                if (string.IsNullOrEmpty(folderRule.SourceFile))
                                {
                                    string id = String.Format("{0}*{1}", folderRule.SourcePath, folderRule.Destination);
                                    filegone[id] = folderRule;
                                }
                                purgeFileFolderRules.Add(folderRule);
                            }
                        }
                    }

                    foreach (BackupRule folderRule in purgeFileFolderRules)
                    {
                        if (!folderRule.IsCategoryRule)
                        {
                            ValteFen.Factories.ISession s = ValteFen.Factories.SessionFactory.GetSession(folderRule.SourcePath, string.Empty);
                            string[] tokens = s.Tokenize(folderRule.SourcePath);
                            string parent;
                            string[] parentTokens = GetParentPath(tokens, out parent);
                            // Rules with only one token and no file have no parent to compare
                            // with, so they are never removed. A folder rule matched against the
                            // index finds its own entry as the deepest match.
                            if (!string.IsNullOrEmpty(parent) || !string.IsNullOrEmpty(folderRule.SourceFile))
                            {
                                Result result = MatchForPurge(s, folderRule.SourcePath, tokens, folderRule.SourceFile, string.IsNullOrEmpty(folderRule.SourceFile) ? ValteFen.Functions.ItemAttributes.Directory : ValteFen.Functions.ItemAttributes.Normal, folderRule.Destination, filegone);
                                switch (result)
                                {
                                    // An explicit include is removed only when the parent folder
                                    // is also included. A rule without a parent is kept (continue
                                    // jumps to the next rule, not just out of the switch).
                                    case Result.IncludedExplicit:
                                        if (string.IsNullOrEmpty(parent)) continue;
                                        Result resultp = MatchForPurge(s, parent, parentTokens, string.Empty, ValteFen.Functions.ItemAttributes.Directory, folderRule.Destination, filegone);
                                        switch (resultp)
                                        {
                                            case Result.IncludedImplicit:
                                            case Result.IncludedExplicit:
                                                manifest.RemoveRule(folderRule.User, tokens, new string[] { folderRule.Destination }, folderRule.SourceFile, folderRule.IsCategoryRule);
                                                break;
                                        }
                                        break;
                                    // Removed when its result is an implicit include and the rule
                                    // itself includes the item.
                                    case Result.IncludedImplicit:
                                        if (!folderRule.Include) continue;
                                        manifest.RemoveRule(folderRule.User, tokens, new string[] { folderRule.Destination }, folderRule.SourceFile, folderRule.IsCategoryRule);
                                        break;
                                    // Removed when its result is an implicit exclude and the rule
                                    // itself excludes the item.
                                    case Result.ExcludedImplicit:
                                        if (folderRule.Include) continue;
                                        manifest.RemoveRule(folderRule.User, tokens, new string[] { folderRule.Destination }, folderRule.SourceFile, folderRule.IsCategoryRule);
                                        break;
                                    // An explicit exclude is removed only when the parent folder
                                    // is also excluded, either implicitly or explicitly.
                                    case Result.ExcludedExplicit:
                                        if (!string.IsNullOrEmpty(parent))
                                        {
                                            Result rp = MatchForPurge(s, parent, parentTokens, string.Empty, ValteFen.Functions.ItemAttributes.Directory, folderRule.Destination, filegone);
                                            switch (rp)
                                            {
                                                case Result.ExcludedImplicit:
                                                case Result.ExcludedExplicit:
                                                    manifest.RemoveRule(folderRule.User, tokens, new string[] { folderRule.Destination }, folderRule.SourceFile, folderRule.IsCategoryRule);
                                                    break;
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    manifest.CommitTransaction();

                    // reset the cached rules
                    _rulesUserCache.Clear();
                    _rulesUserCachePurge.Clear();
                    _rulesBySourceDestinationCache.Clear();
                }
                catch
                {
                    if (manifest != null) manifest.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Merges the purge queue into the pending edits, writes them all through SetRules, and
        /// then reloads every rule from the manifest. A queued copy replaces a pending edit with
        /// the same key. LoadRules runs even when nothing was pending.
        /// </summary>
        private Result CacheFileFolderApply(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                bool isScheduled = false;
                if (dictionary.ContainsKey(keyScheduled)) isScheduled = dictionary[keyScheduled];
                string user = dictionary[keyUser];

                foreach (KeyValuePair<string, BackupRule> item in _rulesUserCachePurge)
                {
                    _rulesUserCache[item.Key] = item.Value;
                }

                List<BackupRule> rules = new List<BackupRule>(_rulesUserCache.Values);
                if (rules.Count > 0) SetRules(rules, user, isScheduled);

                LoadRules();
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("CacheFileFolderApply", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Drops all pending edits, the purge queue and the pending index. Nothing in the manifest
        /// changes.
        /// </summary>
        private Result CacheFileFolderRevert(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                _rulesUserCache.Clear();
                _rulesUserCachePurge.Clear();
                _rulesBySourceDestinationCache.Clear();
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("CacheFileFolderRevert", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Caches a category rule as a pending edit. Unlike CacheSetFileFolderRule, it neither
        /// purges older edits nor queues existing rules, and it indexes folder entries only.
        /// </summary>
        private Result CacheSetUpgradeRule(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                BackupRule rule = new BackupRule();
                rule.CreateCategoryRule(dictionary);
                string key = string.Format("{0}*{1}*{2}", rule.SourcePath, rule.Destination, rule.SourceFile);
                _rulesUserCache[key] = rule;

                if (string.IsNullOrEmpty(rule.SourceFile))
                {
                    key = string.Format("{0}*{1}", rule.SourcePath, rule.Destination);
                    _rulesBySourceDestinationCache[key] = rule;
                }
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("CacheSetUpgradeRule", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Enabled only while pending edits exist. A non-empty purge queue on its own does not
        /// count.
        /// </summary>
        private Result CanFileFolderApplyOrRevert(WDCollections.IWDDictionary dictionary)
        {
            if (_rulesUserCache.Count <= 0) return Result.Disabled;
            return Result.Enabled;
        }

        /// <summary>
        /// Deletes the stored rules for the destination in the manifest. The in-memory dictionaries
        /// keep their rules until LoadRules is called again.
        /// </summary>
        private Result DeleteRules(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                string destination = dictionary[keyDestination];
                RulesManifest.DeleteRules(new string[] { destination });
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("DeleteDestinationRules", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Acts only when the new path differs from the stored one, ignoring case. It stores the
        /// tokenized path, rebuilds the exclusion list for all users, and notifies every enabled
        /// destination of the root token. Because it notifies itself, ExecuteRule takes no
        /// snapshots for it.
        /// </summary>
        private Result SetRetrieveFolder(WDCollections.IWDDictionary dictionary)
        {
            try
            {
                string user = dictionary[keyUser];
                string path = dictionary[keyPath];
                string oldPath = RulesManifest.GetRetrieveContentsFolder(user);
                if (string.Compare(oldPath, path, true) != 0)
                {
                    ValteFen.Factories.ISession session = ValteFen.Factories.SessionFactory.GetSession(path, string.Empty);
                    string[] tokens = session.Tokenize(path);
                    // The first token, the root of the new folder's path, becomes the source whose
                    // destinations are notified.
                    string source=tokens[0];
                    RulesManifest.SetRetrieveContentsFolder(user, tokens);
                    _retrievedContents = new List<string>();
                    foreach (string u in RulesManifest.GetUsers()) CreateExcludedRetrivedContentsRule(u);
                    string[] destinations = RulesManifest.GetEnabledBackupDestinations(new string[] { source });
                    foreach (string destination in destinations)
                    {
                        Events.NotifyRetrieveContentsFolderChanged(source, destination, false, true);
                    }
                }
            }
            catch (Exception e)
            {
                EventLogger.Singleton.LogError("SetRetrieveFolder", e.ToString());
                return Result.Failed;
            }

            return Result.Success;
        }

        /// <summary>
        /// Returns true if the specified user has any rules.
        /// </summary>
        public bool UserHasAnyRules(string user)
        {
            return RulesManifest.UserHasAnyRules(user);
        }

        /// <summary>
        /// Enabled only when the manifest reports that the user has no rules. That check uses
        /// UserHasRules, a different call from the UserHasAnyRules used by the public method above.
        /// </summary>
        private Result CanUpgrade(WDCollections.IWDDictionary dictionary)
        {
            string user = dictionary[keyUser];
            if (!RulesManifest.UserHasRules(user)) return Result.Enabled;
            else return Result.Disabled;
        }

        /// <summary>
        /// Executes the named rule.
        /// </summary>
        /// <param name="rule">The rule name.</param>
        /// <param name="dictionary">The input dictionary of parameters used by the rule.</param>
        /// <returns>The result enumeration.</returns>
        public Result ExecuteRule(string rule, WDCollections.IWDDictionary dictionary)
        {
            // The result stays Failed for an unknown rule name and when a handler throws. The
            // exception is logged here and does not reach the caller.
            Result result = Result.Failed;
            try
            {
                DataTable snapshotBefore = null;
                DataTable snapshotAfter = null;
                // Rule names must match these strings exactly, including case. Any other name
                // falls through with no handler run.
                switch (rule)
                {
                    case "IsScheduledByUser":
                        result = IsScheduledByUser(dictionary);
                        break;
                    case "IsIncludedByUser":
                        result = IsIncludedByUser(dictionary);
                        break;
                    case "IsCategoryIncludedByUser":
                        result = IsCategoryIncludedByUser(dictionary);
                        break;
                    case "SetCategoryRule":
                        // Snapshots surround every handler that changes stored rules. The
                        // notification is sent even when the handler returns Failed, because both
                        // snapshots are still taken.
                        snapshotBefore = Snapshot();
                        result = SetCategoryRule(dictionary);
                        snapshotAfter = Snapshot();
                        break;
                    case "IsBackupEnabledByUser":
                        result = IsBackupEnabledByUser(dictionary);
                        break;
                    case "EnableBackupByUser":
                        snapshotBefore = Snapshot();
                        result = EnableBackupByUser(dictionary);
                        snapshotAfter = Snapshot();
                        break;
                    case "CacheSetFileFolderRule":
                        result = CacheSetFileFolderRule(dictionary);
                        break;
                    case "CacheSetUpgradeRule":
                        result = CacheSetUpgradeRule(dictionary);
                        break;
                    case "CacheFileFolderApply":
                        snapshotBefore = Snapshot();
                        result = CacheFileFolderApply(dictionary);
                        snapshotAfter = Snapshot();
                        break;
                    case "CacheFileFolderRevert":
                        result = CacheFileFolderRevert(dictionary);
                        break;
                    case "CanFileFolderApplyOrRevert":
                        result = CanFileFolderApplyOrRevert(dictionary);
                        break;
                    case "DeleteRules":
                        snapshotBefore = Snapshot();
                        result = DeleteRules(dictionary);
                        snapshotAfter = Snapshot();
                        break;
                    case "SetRetrieveFolder":
                        result = SetRetrieveFolder(dictionary);
                        break;
                    case "CanUpgrade":
                        result = CanUpgrade(dictionary);
                        break;
                }

                // Notifies only when both snapshots were taken, which happens only for the four
                // handlers that change stored rules.
                if (snapshotBefore != null && snapshotAfter != null)
                    Events.NotifyBackupChanged(snapshotBefore, snapshotAfter);
            }
            catch (Exception e) { EventLogger.Singleton.LogError("ExecuteRule", e.ToString()); }
            return result;
        }
#endregion

        #region Helper Rules

        /// <summary>
        /// In category mode, only category rules are used and disabled ones still count; categories
        /// then come from the file's extension. Otherwise only folder and file rules are used,
        /// disabled ones are skipped, and categories stays None. Child checks are never run here.
        /// </summary>
        public Result MatchStatistics(ValteFen.Factories.ISession session, string user, string sourcePath, string[] sourcePathTokens, string sourceFile, string destination, bool useCategoryRules, out Categories categories, ValteFen.Functions.ItemAttributes attributes)
        {
            Result result = Result.ExcludedImplicit;
            categories = Categories.None;
            if (useCategoryRules)
            {
                result = MatchForBackup(session, user, sourcePath, sourcePathTokens, sourceFile, attributes, destination, true, false, false);
                categories = MatchCategories(sourceFile);
            }
            else
            {
                result = MatchForBackup(session, user, sourcePath, sourcePathTokens, sourceFile, attributes, destination, false, true, false);
            }

            return result;
        }

        /// <summary>
        /// First matches category rules of all users with an empty destination. Unless
        /// bCategoryOnly is set, an exclusion is rechecked against the folder/file rules of every
        /// enabled destination until one includes the item. The final result is the last
        /// destination's answer, or the category answer when no destination exists.
        /// </summary>
        public Result MatchTally(ValteFen.Factories.ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ValteFen.Functions.ItemAttributes attributes, bool bCategoryOnly)
        {
            Result result = MatchForBackup(session, string.Empty, sourcePath, sourcePathTokens, sourceFile, attributes, string.Empty, true, false, false);
            if (!bCategoryOnly)
            {
                switch (result)
                {
                    case Result.ExcludedImplicit:
                    case Result.ExcludedExplicit:
                        string[] destinations = RulesManifest.GetEnabledBackupDestinations(false);
                        foreach (string destination in destinations)
                        {
                            result = MatchForBackup(session, string.Empty, sourcePath, sourcePathTokens, sourceFile, attributes, destination, false, false, false);
                            if (Result.IncludedImplicit == result || Result.IncludedExplicit == result) break;
                        }
                        break;
                }
            }
            return result;
        }

        public Result MatchBackup(ValteFen.Factories.ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ValteFen.Functions.ItemAttributes attributes, string destination)
        {
            // Matches all users and both kinds of rule, skipping disabled rules and without child
            // checks.
            return MatchForBackup(session, string.Empty, sourcePath, sourcePathTokens, sourceFile, attributes, destination, null, true, false);
        }

        public bool IsScheduled(string source, string destination)
        {
            string[] sources = new string[] { source };
            return RulesManifest.IsScheduled(sources, new string[] { destination });
        }

        public string[] GetBackupSources(string destination)
        {
            return RulesManifest.GetBackupSources(new string[] { destination });
        }

        public string[] GetBackupDestinations(bool continuousOnly)
        {
            return RulesManifest.GetEnabledBackupDestinations(continuousOnly);
        }

        public string[] GetCategoryTallyScanPaths(string user, string source)
        {
            return RulesManifest.GetCategoryTallyScanPaths(user, new string[] { source });
        }

        public string[] GetDestinationFileFolderSources(string destination)
        {
            return RulesManifest.GetDestinationFileFolderSources(new string[] { destination });
        }

        public string[] GetEnabledFileFolderDestinations()
        {
            return RulesManifest.GetEnabledFileFolderDestinations();
        }

        public bool IsBlacklisted(string sourcePath, string sourceFile, ValteFen.Functions.ItemAttributes attributes)
        {
            // Path and file are joined with no separator, so sourcePath must already end with one.
            // For a folder, sourceFile is empty and the path alone is checked.
            string path = sourcePath + sourceFile;
            return ValteFen.Factories.BlacklistFactory.IsBlacklisted(path, attributes);
        }

        static public Categories MatchCategories(string file)
        {
            Categories categories = Categories.None;
            // The extension is lowercased and prefixed with "*". For example, if GetExtension
            // returns ".JPG", each category is asked about "*.jpg". Several categories can match,
            // and Other is used only when none does.
            string ext = string.Format("*{0}", MIVIRIO.Path.GetExtension(file).ToLower());
            if (CategoryDocuments.Singleton.IsExtensionIncluded(ext)) categories |= Categories.Documents;
            if (CategoryMail.Singleton.IsExtensionIncluded(ext)) categories |= Categories.Mail;
            if (CategoryPictures.Singleton.IsExtensionIncluded(ext)) categories |= Categories.Pictures;
            if (CategoryMovies.Singleton.IsExtensionIncluded(ext)) categories |= Categories.Movies;
            if (CategoryMusic.Singleton.IsExtensionIncluded(ext)) categories |= Categories.Music;
            if (categories == Categories.None) categories = Categories.Other;
            return categories;
        }

        /// <summary>
        /// Runs category matching for each active category user and folder/file matching for each
        /// active file/folder user of the destination, and collects the users whose result is an
        /// include. Categories are computed only once, for the first category user, and stay None
        /// when there are no category users.
        /// </summary>
        public void IsFileIncludedInStatistics(ValteFen.Factories.ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ValteFen.Functions.ItemAttributes attributes, string destination, out Categories categories, out List<string> categoryUsers, out List<string> filefolderUsers)
        {
            categories = Categories.None;
            categoryUsers = new List<string>();
            filefolderUsers = new List<string>();

            List<string> categoryBackupUsers;
            List<string>fileFolderBackupUsers;
            RulesManifest.GetActiveUsers(new string[] { destination }, out categoryBackupUsers, out fileFolderBackupUsers);

            foreach (string categoryUser in categoryBackupUsers)
            {
                if(categories==Categories.None ) categories = MatchCategories(sourceFile);
                Result categoryResult = MatchForBackup(session, categoryUser, sourcePath, sourcePathTokens, sourceFile, attributes, destination, true, false, false);
                switch (categoryResult)
                {
                    case Result.IncludedExplicit:
                    case Result.IncludedImplicit:
                        categoryUsers.Add(categoryUser);
                        break;
                }
            }

            foreach (string fileFolderUser in fileFolderBackupUsers)
            {
                Result fileFolderResult = MatchForBackup(session, fileFolderUser, sourcePath, sourcePathTokens, sourceFile, attributes, destination, false, true, false);
                switch (fileFolderResult)
                {
                    case Result.IncludedExplicit:
                    case Result.IncludedImplicit:
                        filefolderUsers.Add(fileFolderUser);
                        break;
                }
            }
        }

        public Categories GetIncludedCategories(string source)
        {
            return (Categories)RulesManifest.GetIncludedCategories(new string[] { source });
        }

        /// <summary>
        /// Contains uses the default, case-sensitive string equality, so a destination written in a
        /// different case from the stored one reports Disabled.
        /// </summary>
        public Result IsBackupDestination(string destination)
        {
            string[] destinations = RulesManifest.GetEnabledBackupDestinations(false);
            if (!destinations.Contains(destination)) return Result.Disabled;
            else return Result.Enabled;
        }

        public void StopBackupToDestination(string destination)
        {
            RulesManifest.StopAllBackupsToDestination(new string[] { destination });
        }

       /// <summary>
       /// Returns the manifest's included categories as Categories and fills the four lists through
       /// the out parameters.
       /// </summary>
       public Categories GetBackupSet(string source, string destination, out List<string> includedPaths, out List<string> includedFiles, out List<string> excludedPaths, out List<string> excludedFiles)
        {
            string[] sources = new string[] { source };
            return (Categories)RulesManifest.GetBackupSet(sources, new string[] { destination },out includedPaths, out includedFiles,out excludedPaths,out excludedFiles);
        }

        /// <summary>
        /// Wraps the single destination in an array for the manifest call.
        /// </summary>
        public long GetDirectoryID(string destination)
        {
            return RulesManifest.GetDirectoryID(new string[] { destination });
        }

        #endregion
    }
}

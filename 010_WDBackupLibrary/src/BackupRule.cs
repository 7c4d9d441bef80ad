/*
 * Represents one backup rule and decides, for a single folder or file, whether that rule includes
 * or excludes it and whether the decision is explicit or implicit. A rule is filled from a
 * database record, from a settings dictionary, or by copying another rule. MatchForTally runs the
 * checks. It first matches on exact path or file name. It then walks up the item's path tokens
 * through MatchImplicit for rules that cover subfolders. Finally it applies category filtering or
 * the custom blacklist. MatchForBackup runs the same checks only when the rule's destination
 * matches the requested one.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using WDCollections;
using MIVIRIO;
using ValteFen.Factories;
using ValteFen.Functions;

namespace WDBackupLibrary
{
    internal class BackupRule
    {
        #region Variables
        /// <summary>
        /// Column ordinals are cached once per process. The value -1 means they are not yet
        /// resolved. Every later record is assumed to have the same column layout as the first one
        /// read.
        /// </summary>
        private static int _ordinalID = -1;
        private static int _ordinalUser = -1;
        private static int _ordinalSourceID = -1;
        private static int _ordinalSourcePathID = -1;
        private static int _ordinalSourceFile = -1;
        private static int _ordinalDestination = -1;
        private static int _ordinalInclude = -1;
        private static int _ordinalIncludeSubDirectories = -1;
        private static int _ordinalIgnoreBlacklist = -1;
        private static int _ordinalEnabled = -1;
        private static int _ordinalIsCategoryRule = -1;
        private static int _ordinalIncludedCategories = -1;
        private static int _ordinalIsScheduled = -1;

        /// <summary>
        /// Lowercase "*.ext" patterns. IsBlacklistedFile compares these against the "*" plus
        /// extension string that callers build, so entries must keep this exact form.
        /// </summary>
        private static string[] exts = { "*.app", "*.bat", "*.cgi", "*.com", "*.dct", "*.dll", "*.exe", "*.lnk", "*.log", "*.msi", "*.ocx", "*.part",
                                         "*.pif", "*.scr", "*.sys", "*.tmp", "*.temp", "*.vb", "*.vhd", "*.vpc", "*.ws"} ;

        private string _sourceFile;
        #endregion

        #region Constructors
        /// <summary>
        /// An empty rule with ID -1 and IsLoaded false, ready to be filled by CreateCategoryRule or
        /// CreateFileFolderRule.
        /// </summary>
        public BackupRule()
        {
            ID = -1;
            IsLoaded = false;
            User = String.Empty;
            Source = String.Empty;
            SourcePath = String.Empty;
            SourceFile = String.Empty;
            Destination = String.Empty;
        }

        /// <summary>
        /// Copies the other rule's values member by member. Categories is a value type, so the copy
        /// does not share it with the source.
        /// </summary>
        public BackupRule(BackupRule src)
        {
            ID = src.ID;
            User = src.User;
            Source = src.Source;
            SourcePath = src.SourcePath;
            SourceFile = src.SourceFile;
            Destination = src.Destination;
            Include = src.Include;
            IncludeSubDirectories = src.IncludeSubDirectories;
            IgnoreBlacklist = src.IgnoreBlacklist;
            Enabled = src.Enabled;
            IsCategoryRule = src.IsCategoryRule;
            IncludedCategories = src.IncludedCategories;
            IsLoaded = src.IsLoaded;
        }

        /// <summary>
        /// Reads a rule from a query row. Source and SourcePath are stored as IDs and turned into
        /// paths through RulesManifest.GetPath. With a null record, ID stays 0 and IsLoaded stays
        /// false.
        /// </summary>
        public BackupRule(IDataRecord record)
        {
            User = String.Empty;
            Source = String.Empty;
            SourcePath = String.Empty;
            SourceFile = String.Empty;
            Destination = String.Empty;

            if (null != record)
            {
                // Only _ordinalID is tested, because every ordinal is resolved together in this
                // block. The first record read therefore sets all of them.
                if (-1 == _ordinalID)
                {
                    _ordinalID = record.GetOrdinal("RuleID");
                    _ordinalUser = record.GetOrdinal("User");
                    _ordinalSourceID = record.GetOrdinal("SourceID");
                    _ordinalSourcePathID = record.GetOrdinal("SourcePathID");
                    _ordinalSourceFile = record.GetOrdinal("SourceFile");
                    _ordinalDestination = record.GetOrdinal("Destination");
                    _ordinalInclude = record.GetOrdinal("Include");
                    _ordinalIncludeSubDirectories = record.GetOrdinal("IncludeSubDirectories");
                    _ordinalIgnoreBlacklist = record.GetOrdinal("IgnoreBlacklist");
                    _ordinalEnabled = record.GetOrdinal("Enabled");
                    _ordinalIsCategoryRule = record.GetOrdinal("IsCategoryRule");
                    _ordinalIncludedCategories = record.GetOrdinal("IncludedCategories");
                    _ordinalIsScheduled = record.GetOrdinal("ScheduledBackup");
                }

                // If any read or conversion throws, the error is logged and the rule keeps
                // whatever fields were already set. IsLoaded stays false, which callers can check.
                try
                {
                    ID = record.GetInt64(_ordinalID);
                    User = record.GetString(_ordinalUser);

                    var sourceID = record.GetInt64(_ordinalSourceID);
                    Source = RulesManifest.GetPath(sourceID);

                    var sourcePathID = record.GetInt64(_ordinalSourcePathID);
                    SourcePath = RulesManifest.GetPath(sourcePathID);

                    // Nullable columns are left at String.Empty so that later comparisons never
                    // see null.
                    if (!record.IsDBNull(_ordinalSourceFile))
                    {
                        SourceFile = record.GetString(_ordinalSourceFile);
                    }
                    if (!record.IsDBNull(_ordinalDestination))
                    {
                        Destination = record.GetString(_ordinalDestination);
                    }
                    Include = record.GetBoolean(_ordinalInclude);
                    IncludeSubDirectories = record.GetBoolean(_ordinalIncludeSubDirectories);
                    IgnoreBlacklist = record.GetBoolean(_ordinalIgnoreBlacklist);
                    Enabled = record.GetBoolean(_ordinalEnabled);
                    IsCategoryRule = record.GetBoolean(_ordinalIsCategoryRule);
                    // The stored integer is cast straight to the Categories flags, so unknown bits
                    // pass through unchecked.
                    IncludedCategories = (Categories)record.GetInt32(_ordinalIncludedCategories);
                    IsScheduled = record.GetBoolean(_ordinalIsScheduled);

                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    MIVIRIO.EventLogger.Singleton.LogError("BackupRule(IDataRecord record)", ex.ToString());
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Fills a category rule from settings. The built-in blacklist applies because
        /// IgnoreBlacklist is false, and subfolders are followed only for include rules.
        /// Destination and Enabled are optional keys, with Enabled defaulting to false. ID, Source
        /// and IsLoaded are not touched.
        /// </summary>
        public void CreateCategoryRule(IWDDictionary dictionary)
        {
            User = dictionary["User"];
            SourcePath = dictionary["Source Path"];
            if (dictionary.ContainsKey("Destination"))
            {
                Destination = dictionary["Destination"];
            }
            Include = (bool)dictionary["Include"];
            IncludeSubDirectories = Include;
            IgnoreBlacklist = false;
            IsCategoryRule = true;
            IncludedCategories = (Categories)dictionary["Included Categories"];
            Enabled = false;
            if (dictionary.ContainsKey("Enabled"))
            {
                Enabled = (bool)dictionary["Enabled"];
            }
        }

        /// <summary>
        /// Fills a rule for a specific folder or file. The built-in blacklist is skipped here, but
        /// MatchForTally still checks the custom blacklist for such rules. Without a "Source File"
        /// key, SourceFile stays empty and the rule covers the whole folder.
        /// </summary>
        public void CreateFileFolderRule(IWDDictionary dictionary)
        {
            User = dictionary["User"];
            SourcePath = dictionary["Source Path"];
            Destination = dictionary["Destination"];
            if (dictionary.ContainsKey("Source File"))
            { 
                SourceFile = dictionary["Source File"];
            }
            Include = (bool)dictionary["Include"];
            IncludeSubDirectories = Include;
            IgnoreBlacklist = true;
            IsCategoryRule = false;
            IncludedCategories = Categories.None;
            Enabled = false;
            if (dictionary.ContainsKey("Enabled"))
            {
                Enabled = (bool)dictionary["Enabled"];
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// String.Contains is case-sensitive, so only lowercase recycle-bin names match.
        /// </summary>
        private bool IsBlacklistedPath(string path)
        {
            return path.Contains("$recycle.bin") || path.Contains("recycler");
        }


        private bool IsBlacklistedAttributes(ItemAttributes attributes)
        {
            return attributes.HasFlag(ItemAttributes.System) ||
                   attributes.HasFlag(ItemAttributes.Hidden) ||
                   attributes.HasFlag(ItemAttributes.Temporary) ||
                   attributes.HasFlag(ItemAttributes.ReparsePoint);
        }

        /// <summary>
        /// Expects file already lowercased and ext in "*.ext" form. For example, "Setup.EXE"
        /// becomes file "setup.exe" and ext "*.exe", which is found in exts.
        /// </summary>
        private bool IsBlacklistedFile(string file, string ext)
        {
            if (0 == String.Compare(file, "thumbs.db", true) ||
                file.Contains("ntuser.dat") ||
                file.Contains("-journal"))
            {
                return true;
            }

            return exts.Contains(ext);
        }

        /// <summary>
        /// Concatenates the path and file name directly, so sourcePath must already end with a
        /// separator for the joined path to be well formed.
        /// </summary>
        private bool CheckFileFolderBlacklist(string sourcePath, string sourceFile, ItemAttributes attributes)
        {
            var path = sourcePath + sourceFile;
            return BlacklistFactory.IsBlacklisted(path, attributes);
        }

        /// <summary>
        /// Decides whether an item below the rule's folder is covered by it. It tests ever shorter
        /// prefixes built from the tokens, each ending in a separator. For tokens {"U","a","b"} it
        /// tests "U\a\b\", then "U\a\", then "U\". The first prefix equal to SourcePath gives
        /// IncludedImplicit or ExcludedImplicit according to Include. A blacklisted prefix met
        /// first stops the walk with ExcludedImplicit.
        /// </summary>
        private Result MatchImplicit(ISession session, string[] sourcePathTokens)
        {
            var result = Result.ExcludedImplicit;

            // The first token plus a separator is taken as the users folder that the rule must sit
            // in or equal.
            var usersFolder = sourcePathTokens[0] + System.IO.Path.DirectorySeparatorChar;
            
            var swStorFolder = System.IO.Path.Combine(usersFolder, @"DALMEVIA SmartWare.swstor");
            // Rules whose path lies in the .swstor folder under the users folder never match
            // implicitly.
            if (!SourcePath.StartsWith(swStorFolder, StringComparison.InvariantCultureIgnoreCase))
            {
                if ((0 == String.Compare(Source, usersFolder, true)) ||
                    SourcePath.StartsWith(usersFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    var length = sourcePathTokens.Length;
                    while (length > 0)
                    {
                        var builder = new StringBuilder();
                        for (var i = 0; i < length; i++)
                        {
                            builder.Append(sourcePathTokens[i]).Append(System.IO.Path.DirectorySeparatorChar);
                        }
                        length--;
                        
                        var pathToTest = builder.ToString();
                        // Because prefixes end in a separator, SourcePath matches only when it is
                        // stored with a trailing separator.
                        if (0 == String.Compare(SourcePath, pathToTest, true))
                        {
                            result = Include ? Result.IncludedImplicit : Result.ExcludedImplicit;
                            break;
                        }
                        var attributes = session.GetAttributes(pathToTest);
                        if (!IgnoreBlacklist)
                        {
                            var isBlacklisted = false;
                            // An attributes value of -1 means none could be read, so the blacklist
                            // test is skipped and the walk continues upward.
                            var newValue = (int) attributes;
                            if (-1 != newValue)
                            {
                                isBlacklisted = IsBlacklistedPath(pathToTest) || IsBlacklistedAttributes((ItemAttributes) newValue);
                            }
                            if (isBlacklisted)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Despite its name, this returns IncludedImplicit when the file's extension belongs to any
        /// selected category, or when All is set. Otherwise it returns ExcludedImplicit. For
        /// example, "Song.MP3" gives "*.mp3" for each category's IsExtensionIncluded. Checking
        /// stops at the first category that claims the extension.
        /// </summary>
        private Result IsFileCategoryExcluded(string sourceFile)
        {
            var result = Result.ExcludedImplicit;
            if (IncludedCategories.HasFlag(Categories.All))
            {
                result = Result.IncludedImplicit;
            }
            else
            {
                var extension = "*" + Path.GetExtension(sourceFile).ToLower();
                var isInCategory = false;
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Documents))
                {
                    isInCategory |= WDBackupLibrary.CategoryDocuments.Singleton.IsExtensionIncluded(extension);
                }
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Mail))
                {
                    isInCategory |= WDBackupLibrary.CategoryMail.Singleton.IsExtensionIncluded(extension);
                }
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Movies))
                {
                    isInCategory |= WDBackupLibrary.CategoryMovies.Singleton.IsExtensionIncluded(extension);
                }
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Music))
                {
                    isInCategory |= WDBackupLibrary.CategoryMusic.Singleton.IsExtensionIncluded(extension);
                }
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Pictures))
                {
                    isInCategory |= WDBackupLibrary.CategoryPictures.Singleton.IsExtensionIncluded(extension);
                }
                if (!isInCategory && IncludedCategories.HasFlag(Categories.Other))
                {
                    isInCategory |= WDBackupLibrary.CategoryOther.Singleton.IsExtensionIncluded(extension);
                }

                if (isInCategory)
                {
                    result = Result.IncludedImplicit;
                }
            }
            return result;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Reparse points always stay ExcludedImplicit. A folder equal to SourcePath, or a file
        /// equal to SourceFile in SourcePath, matches explicitly. Items below the rule's folder go
        /// through the blacklist and then MatchImplicit. Any inclusion is then narrowed by category
        /// or by the custom blacklist.
        /// </summary>
        public Result MatchForTally(ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ItemAttributes attributes)
        {
            var result = Result.ExcludedImplicit;
            if (!attributes.HasFlag(ItemAttributes.ReparsePoint))
            {
                if (attributes.HasFlag(ItemAttributes.Directory))
                {
                    // All path and file comparisons here ignore case, through String.Compare with
                    // true.
                    if (0 == String.Compare(SourcePath, sourcePath, true))
                    {
                        result = Include ? Result.IncludedExplicit : Result.ExcludedExplicit;
                    }
                    else if (IncludeSubDirectories)
                    {
                        var blacklisted = false;
                        if (!IgnoreBlacklist)
                        {
                            blacklisted = IsBlacklistedPath(sourcePath.ToLower()) ||
                                            (IsBlacklistedAttributes(attributes) && 0 != String.Compare(SourcePath, sourcePath, true));
                        }

                        if (!blacklisted)
                        {
                            result = MatchImplicit(session, sourcePathTokens);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(sourceFile))
                {
                    // A rule naming one file matches only that file in that exact folder. It never
                    // covers other files or subfolders.
                    if (!String.IsNullOrEmpty(SourceFile))
                    {
                        if (0 == String.Compare(SourceFile, sourceFile, true) &&
                            0 == String.Compare(SourcePath, sourcePath, true))
                        {
                            result = Include ? Result.IncludedExplicit : Result.ExcludedExplicit;
                        }
                    }
                    else
                    {
                        var extension = "*" + Path.GetExtension(sourceFile).ToLower();
                        if (0 == String.Compare(SourcePath, sourcePath, true))
                        {
                            var blacklisted = false;
                            if (!IgnoreBlacklist)
                            {
                                blacklisted = IsBlacklistedFile(sourceFile.ToLower(), extension) || IsBlacklistedAttributes(attributes);
                            }
                            if (!blacklisted)
                            {
                                // sourceFile is non-empty on this path, so a file directly in the
                                // rule's folder gets IncludedImplicit when Include is set and
                                // ExcludedImplicit otherwise.
                                result = Include ? string.IsNullOrEmpty(sourceFile) ? Result.IncludedExplicit : Result.IncludedImplicit
                                                    :
                                                    string.IsNullOrEmpty(sourceFile) ? Result.ExcludedExplicit : Result.ExcludedImplicit;
                            }
                        }
                        else if (IncludeSubDirectories)
                        {
                            var blacklisted = false;
                            if (!IgnoreBlacklist)
                            {
                                blacklisted = IsBlacklistedPath(sourcePath) || IsBlacklistedAttributes(attributes) ||
                                              IsBlacklistedFile(sourceFile.ToLower(), extension);
                            }
                            if (!blacklisted)
                            {
                                result = MatchImplicit(session, sourcePathTokens);
                            }
                        }
                    }
                }
            }

            // Only included results are narrowed here. Excluded results are returned unchanged.
            switch (result)
            {
                case Result.IncludedImplicit:
                case Result.IncludedExplicit:
                    if (IsCategoryRule)
                    {
                        // A category rule with no categories selected excludes everything.
                        // Folders, which have no sourceFile, keep their inclusion so that their
                        // contents can still be tested file by file.
                        if (0 != (int) IncludedCategories)
                        {
                            if (!String.IsNullOrEmpty(sourceFile))
                            {
                                result = IsFileCategoryExcluded(sourceFile);
                            }
                        }
                        else
                        {
                            result = Result.ExcludedImplicit;
                        }
                    }
                    else
                    {
                        // For file or folder rules, a hit in the custom blacklist turns an
                        // inclusion into the matching exclusion and keeps its explicit or implicit
                        // kind.
                        var custom = CheckFileFolderBlacklist(sourcePath, sourceFile, attributes);
                        if (custom)
                        {
                            switch (result)
                            {
                                case Result.IncludedImplicit:
                                    result = Result.ExcludedImplicit;
                                    break;
                                case Result.IncludedExplicit:
                                    result = Result.ExcludedExplicit;
                                    break;
                            }
                        }
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// Applies the rule only to items bound for this destination, compared without regard to
        /// case. Any other destination gives ExcludedImplicit.
        /// </summary>
        public Result MatchForBackup(ISession session, string sourcePath, string[] sourcePathTokens, string sourceFile, ItemAttributes attributes, string destination)
        {
            var result = Result.ExcludedImplicit;

            if (0 == String.Compare(Destination, destination, true))
            {
                result = MatchForTally(session, sourcePath, sourcePathTokens, sourceFile, attributes);
            }

            return result;
        }
        #endregion

        #region Properties
        public long ID
        { get; private set; }

        public string User
        { get; set; }

        public string Source
        { get; set; }

        public string SourcePath
        { get; set; }

        /// <summary>
        /// Normalizes null to String.Empty on both get and set, so callers can test for emptiness
        /// without a null check.
        /// </summary>
        public string SourceFile
        {
            get { return !String.IsNullOrEmpty(_sourceFile) ? _sourceFile : String.Empty; }
            set { _sourceFile = String.IsNullOrEmpty(value) ? String.Empty : value; }
        }

        public string Destination
        { get; set; }

        public bool Include
        { get; set; }

        public bool IncludeSubDirectories
        { get; set; }

        public bool IgnoreBlacklist
        { get; set; }

        public bool Enabled
        { get; set; }

        public bool IsCategoryRule
        { get; set; }

        public Categories IncludedCategories
        { get; set; }

        public bool IsScheduled
        { get; set; }

        /// <summary>
        /// True only after the record constructor has read every column without error.
        /// </summary>
        public bool IsLoaded
        { get; private set; }
        #endregion
    }
}

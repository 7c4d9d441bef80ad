/*
 * Turns the application's backup questions and settings into named rule executions on an
 * IBackupRules engine and maps each WorkflowResult back to a bool, a nullable bool or a category
 * dictionary. The Rules property creates its BackupRules on first use, LoadRules replaces it, and
 * each query runs through it. Category choices travel as a map from six fixed category GUIDs to
 * on/off flags, which SetCategoryRules folds into CategoryFlags. SetFileFolderRule can target a
 * cache rule instead, with ApplyFileFolderCache, ClearFileFolderCache and IsFileFolderCacheEmpty
 * running the matching cache rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WDBackupService;
using WDCollections;
using MIVIRIO;

namespace QuateLix
{
    /// <summary>
    /// Wraps the rules engine: every call builds a property dictionary and runs a named rule,
    /// and the key spellings have to match what the engine expects exactly. Failures are logged and
    /// reported as false, never thrown.
    /// </summary>
    public class RulesEngineProxy
    {
        private IBackupRules _rules;
        /// <summary>
        /// The getter creates a BackupRules on first read, so every method below works even if
        /// LoadRules was never called.
        /// </summary>
        protected IBackupRules Rules { 
            get 
            {
                if (null == _rules)
                {
                    Rules = new BackupRules();
                }
                return _rules; 
            }
            set { _rules = value; }
        }

        /// <summary>
        /// Replaces any current engine with a new BackupRules; calls after this run against the new
        /// instance.
        /// </summary>
        public void LoadRules()
        {
            Rules = new BackupRules();
        }

        /// <summary>
        /// Runs DeleteRules for one destination; true only when the engine answers Success.
        /// </summary>
        public bool DeleteRules(string destination)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("Destination", destination);
                // Category is fixed to CategoryFlags.Other here, whatever the destination.
                data.Add("Category", CategoryFlags.Other);
                WorkflowResult res = Rules.ExecuteRule("DeleteRules", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.DeleteDestinationRules - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Makes sure DesiredRetrieveFolder has a value, then passes it to the SetRetrieveFolder
        /// rule.
        /// </summary>
        public bool SetRetrieveContentsFolder()
        {
            bool bRes = false;
            if (string.IsNullOrEmpty(
                    Properties.Settings.Default.DesiredRetrieveFolder))
            {
                // A null or empty setting is replaced by a Retrieved Contents folder inside the
                // user's Personal folder.
                Properties.Settings.Default.DesiredRetrieveFolder =
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.Personal),
                                "Retrieved Contents");
                // Saving here persists the default even if the rule call below fails.
                Properties.Settings.Default.Save();
            }
            // The path is converted by PathAsVolume and then given a trailing separator only when
            // it lacks one, so ...\Retrieved Contents becomes ...\Retrieved Contents\ while a path
            // already ending in \ is unchanged.
            string desiredRetrieveFolder =
                VolumeInfo.PathAsVolume(
                    Properties.Settings.Default.DesiredRetrieveFolder);
            if (!desiredRetrieveFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                desiredRetrieveFolder =
                    string.Format("{0}{1}",
                        desiredRetrieveFolder,
                        System.IO.Path.DirectorySeparatorChar);
            }
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                // User comes from Environment.UserName, so the folder is set for the account
                // running this process rather than a caller-supplied user.
                data.Add("User", Environment.UserName);
                data.Add("Source Path", desiredRetrieveFolder);
                WorkflowResult res = Rules.ExecuteRule("SetRetrieveFolder", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.SetRetrieveContents - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Asks IsCategoryIncludedByUser about CategoryFlags.Other with no Destination key; a null
        /// or empty sourceVolume returns false without calling the engine.
        /// </summary>
        public bool HasCategoryTallyRules(string userName, string sourceVolume)
        {
            bool bRes = false;
            if (!string.IsNullOrEmpty(sourceVolume))
            {
                try
                {
                    var data = new WDDictionary();
                    data.RemoveAll();
                    data.Add("User", userName);
                    data.Add("Source", sourceVolume);
                    data.Add("Category", CategoryFlags.Other);
                    WorkflowResult res =
                        Rules.ExecuteRule("IsCategoryIncludedByUser", data);
                    // Only an explicit inclusion counts; an implicit inclusion, any exclusion or
                    // an exception gives false.
                    if (WorkflowResult.IncludedExplicit == res)
                    {
                        bRes = true;
                    }
                }
                catch (Exception ex)
                {
                    Utilities.ApplicationLog.Instance.LogEvent(
                        "RulesEngineProxy.HasCategoryTallyRules - " + ex.ToString());
                }
            }
            return bRes;
        }

        /// <summary>
        /// Same rule as HasCategoryTallyRules but with a Destination key and no guard against an
        /// empty volume.
        /// </summary>
        public bool HasCategoryBackupRules(string userName, string sourceVolume,
            string destinationVolume)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source", sourceVolume);
                data.Add("Destination", destinationVolume);
                data.Add("Category", CategoryFlags.Other);
                WorkflowResult res = 
                    Rules.ExecuteRule("IsCategoryIncludedByUser", data);
                switch (res)
                {
                    // Either explicit answer, include or exclude, returns true; implicit results
                    // and everything else return false.
                    case WorkflowResult.IncludedExplicit:
                    case WorkflowResult.ExcludedExplicit:
                        bRes = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.HasCategoryBackupRules - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Marks all six categories as selected and hands them to SetCategoryRules with an empty
        /// destination and bScheduled false, so an empty sourceVolume yields false there without an
        /// engine call.
        /// </summary>
        public bool SetCategoryTallyRules(string userName, string sourceVolume)
        {
            bool bRes = false;
            try
            {
                // A plain case-sensitive dictionary works here because the keys are the exact
                // lower-case strings SetCategoryRules switches on.
                var newSelected = new Dictionary<string, bool>();
                newSelected.Add("f3bc90b5-6f14-41d3-abab-35bd837b3b6b", true);
                newSelected.Add("64922e64-4c9a-45bc-bc84-b889fc50553c", true);
                newSelected.Add("631e23d7-b381-44d5-8201-4204fe508cf3", true);
                newSelected.Add("891fd160-92b3-4c13-bcdb-6688053906ff", true);
                newSelected.Add("31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6", true);
                newSelected.Add("5de283e7-7e31-4c19-800a-0edf9cee3664", true);
                bRes = SetCategoryRules(userName, sourceVolume, string.Empty,
                    newSelected, false);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.SetCategoryTallyRules - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// True only when IsBackupEnabledByUser answers Enabled; Disabled, any other result or an
        /// exception gives false.
        /// </summary>
        public bool IsBackupEnabled(string userName, string sourceVolume,
            string destinationVolume, bool bCategoryBackup)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source", sourceVolume);
                data.Add("Destination", destinationVolume);
                data.Add("Category Backup", bCategoryBackup);
                WorkflowResult res =
                    Rules.ExecuteRule("IsBackupEnabledByUser", data);
                bRes = (WorkflowResult.Enabled == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.IsBackupEnabled - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Besides the caller's flags, the rule gets App.ConfigPath converted by PathAsVolume as
        /// Session Config Path; true only on Success.
        /// </summary>
        public bool EnableBackup(string userName, string sourceVolume,
            string destinationVolume, bool bEnabled, bool bCategoryBackup, bool bScheduled)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source", sourceVolume);
                data.Add("Destination", destinationVolume);
                data.Add("Enabled", bEnabled);
                data.Add("Category Backup", bCategoryBackup);
                data.Add("Scheduled", bScheduled);
                data.Add("Session Config Path", VolumeInfo.PathAsVolume(App.ConfigPath));
                WorkflowResult res = Rules.ExecuteRule("EnableBackupByUser", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.EnableBackup - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Returns one entry per category GUID, each filled by its own CheckCategory call, so one
        /// invocation makes six engine calls.
        /// </summary>
        public Dictionary<string, bool> GetSelectedCategories(string userName, string sourceVolume,
            string destinationVolume)
        {
            Dictionary<string, bool> dictionary = null;
            try
            {
                // The case-insensitive comparer lets callers look categories up by GUID text in
                // either letter case.
                dictionary = new Dictionary<string, bool>(
                    StringComparer.InvariantCultureIgnoreCase);
                // CheckCategory catches its own errors, so a category whose check fails is present
                // with false rather than missing.
                dictionary.Add("f3bc90b5-6f14-41d3-abab-35bd837b3b6b",
                    CheckCategory((int)CategoryFlags.Documents,
                        sourceVolume, destinationVolume, userName));
                dictionary.Add("64922e64-4c9a-45bc-bc84-b889fc50553c",
                    CheckCategory((int)CategoryFlags.Mail,
                        sourceVolume, destinationVolume, userName));
                dictionary.Add("631e23d7-b381-44d5-8201-4204fe508cf3",
                    CheckCategory((int)CategoryFlags.Movies,
                        sourceVolume, destinationVolume, userName));
                dictionary.Add("891fd160-92b3-4c13-bcdb-6688053906ff",
                    CheckCategory((int)CategoryFlags.Music,
                        sourceVolume, destinationVolume, userName));
                dictionary.Add("31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6",
                    CheckCategory((int)CategoryFlags.Other,
                        sourceVolume, destinationVolume, userName));
                dictionary.Add("5de283e7-7e31-4c19-800a-0edf9cee3664",
                    CheckCategory((int)CategoryFlags.Pictures,
                        sourceVolume, destinationVolume, userName));
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.GetSelectedCategories - " + ex.ToString());
            }
            return dictionary;
        }

        /// <summary>
        /// Three-state answer for a file or folder: true for an implicit or explicit inclusion,
        /// null for the two mixed results where the item and its children differ.
        /// </summary>
        public bool? IsFileFolderIncluded(string userName, string sourcePath,
            string sourceFile, ValteFen.Functions.ItemAttributes srcAttributes, string destination, bool bCategoryBackup)
        {
            // Starting at false means every result not named in the switch, such as the excluded
            // ones, and any exception return false.
            bool? bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source Path", sourcePath);
                // With a file name the engine is asked about that file; without one it is asked
                // about the folder at sourcePath with Check Children set to true.
                if (!string.IsNullOrEmpty(sourceFile))
                {
                    data.Add("Source File", sourceFile);
                }
                else
                {
                    data.Add("Check Children", true);
                }
                // Source Attributes, Destination and Category Backup pass straight through from
                // the caller.
                data.Add("Source Attributes", srcAttributes);
                data.Add("Destination", destination);
                data.Add("Category Backup", bCategoryBackup);
                data.Add("Check Enabled Only", false);
                WorkflowResult res =
                    Rules.ExecuteRule("IsIncludedByUser", data);
                switch (res)
                {
                    case WorkflowResult.IncludedWithChildrenExcluded:
                    case WorkflowResult.ExcludedWithChildrenIncluded:
                        bRes = null;
                        break;
                    case WorkflowResult.IncludedImplicit:
                    case WorkflowResult.IncludedExplicit:
                        bRes = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.IsFileFolderIncluded - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Folds selectedCategories into one CategoryFlags mask, then stores it with the source,
        /// destination and a set of folder paths through SetCategoryRule. A null or empty
        /// sourcePath returns false with no engine call; a null selectedCategories throws inside
        /// the try and is logged, giving false.
        /// </summary>
        public bool SetCategoryRules(string userName, string sourcePath,
            string destination, Dictionary<string, bool> selectedCategories, 
            bool bScheduled)
        {
            CategoryFlags includedCategories = CategoryFlags.None;
            bool bRes = false;
            if (!string.IsNullOrEmpty(sourcePath))
            {
                try
                {
                    // Each known GUID whose value is true ORs in its flag, while false values and
                    // unknown keys add nothing; for example Documents true, Music true and Mail
                    // false give Documents | Music.
                    foreach (KeyValuePair<string, bool> pair in selectedCategories)
                    {
                        // The switch is case-sensitive, so keys must be the lower-case GUID
                        // strings written here; an upper-case key adds no flag.
                        switch (pair.Key)
                        {
                            case "f3bc90b5-6f14-41d3-abab-35bd837b3b6b":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Documents;
                                }
                                break;
                            case "64922e64-4c9a-45bc-bc84-b889fc50553c":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Mail;
                                }
                                break;
                            case "631e23d7-b381-44d5-8201-4204fe508cf3":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Movies;
                                }
                                break;
                            case "891fd160-92b3-4c13-bcdb-6688053906ff":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Music;
                                }
                                break;
                            case "31e2b3f1-ce1b-47a5-a8ff-48d48b6eb3f6":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Other;
                                }
                                break;
                            case "5de283e7-7e31-4c19-800a-0edf9cee3664":
                                if (pair.Value)
                                {
                                    includedCategories |=
                                        CategoryFlags.Pictures;
                                }
                                break;
                        }
                    }
                    var data = new WDDictionary();
                    data.RemoveAll();
                    data.Add("User", userName);
                    data.Add("Source Path", sourcePath);
                    data.Add("Destination", destination);
                    // Include and Include Sub-Directories are always true; only Scheduled and the
                    // category mask vary with the caller.
                    data.Add("Include", true);
                    data.Add("Include Sub-Directories", true);
                    data.Add("Scheduled", bScheduled);
                    data.Add("Included Categories", includedCategories);
                    // The remaining keys carry the current user's and the system's well-known
                    // folders, most of them converted by PathAsVolume.
                    data.Add("Current User Folder",
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.CurrentUser()));
                    // GetFolderPath returns the path without a trailing separator, so a backslash
                    // is appended before conversion.
                    data.Add("Application Data Folder",
                        VolumeInfo.PathAsVolume(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.ApplicationData) + "\\"));
                    data.Add("Local Application Data Folder",
                        VolumeInfo.PathAsVolume(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.LocalApplicationData) + "\\"));
                    data.Add("Program Files Folder",
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.ProgramFiles()));
                    // When the ProgramFiles(x86) environment variable is absent, the x86 key falls
                    // back to the regular Program Files path, so the key is always sent.
                    if (null != Environment.GetEnvironmentVariable("ProgramFiles(x86)"))
                    {
                        data.Add("Program Files (x86) Folder",
                            VolumeInfo.PathAsVolume(
                                SpecialFolderPath.ProgramFilesx86()));
                    }
                    else
                    {
                        data.Add("Program Files (x86) Folder",
                            VolumeInfo.PathAsVolume(
                                SpecialFolderPath.ProgramFiles()));
                    }
                    data.Add("System Root Folder",
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.SystemRoot()));
                    data.Add("Documents & Settings Folder",
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.DocumentsAndSettings()));
                    data.Add("Internet Cache Folder",
                        VolumeInfo.PathAsVolume(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.InternetCache) + "\\"));
                    data.Add("Local Temp Folder",
                        VolumeInfo.PathAsVolume(
                            System.IO.Path.GetTempPath()));
                    // Root Temp Folder is built from sourcePath without PathAsVolume; a sourcePath
                    // of C:\ gives C:\Temp\.
                    data.Add("Root Temp Folder",
                        System.IO.Path.Combine(sourcePath, "Temp\\"));
                    data.Add("Program Data Folder",
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.ProgramData()));
                    data.Add("Public Folder Folder", 
                        VolumeInfo.PathAsVolume(
                            SpecialFolderPath.PublicFolder()));
                    // True only when SetCategoryRule answers Success; the mask and folders are not
                    // kept anywhere in this class.
                    WorkflowResult res = Rules.ExecuteRule("SetCategoryRule", data);
                    bRes = (WorkflowResult.Success == res);
                }
                catch (Exception ex)
                {
                    Utilities.ApplicationLog.Instance.LogEvent(
                        "RulesEngineProxy.SetCategoryRules - " + ex.ToString());
                }
            }
            return bRes;
        }

        /// <summary>
        /// Stores one include or exclude rule for a path and file with Included Categories set to
        /// None; sourceFile is added even when null or empty, unlike in IsFileFolderIncluded.
        /// </summary>
        public bool SetFileFolderRule(string userName, string sourcePath, string sourceFile,
            string destination, bool bInclude, bool bUseCache)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source Path", sourcePath);
                data.Add("Source File", sourceFile);
                data.Add("Destination", destination);
                data.Add("Include", bInclude);
                data.Add("Included Categories", CategoryFlags.None);
                // bUseCache selects CacheSetFileFolderRule instead of SetFileFolderRule; the
                // properties sent are the same for both.
                WorkflowResult res = Rules.ExecuteRule(
                    bUseCache ? "CacheSetFileFolderRule" : "SetFileFolderRule", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.SetFileFolderRule - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Runs CacheFileFolderApply for one user; true only on Success.
        /// </summary>
        public bool ApplyFileFolderCache(string userName, bool bScheduled)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Scheduled", bScheduled);
                WorkflowResult res = Rules.ExecuteRule("CacheFileFolderApply", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.ApplyFileFolderCache - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Runs CacheFileFolderRevert with no properties at all; true only on Success.
        /// </summary>
        public bool ClearFileFolderCache()
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                WorkflowResult res = 
                    Rules.ExecuteRule("CacheFileFolderRevert", data);
                bRes = (WorkflowResult.Success == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.ClearFileFolderCache - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// A Disabled answer from CanFileFolderApplyOrRevert is read as an empty cache; any other
        /// answer or an exception gives false, meaning not empty.
        /// </summary>
        public bool IsFileFolderCacheEmpty()
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                WorkflowResult res =
                    Rules.ExecuteRule("CanFileFolderApplyOrRevert", data);
                bRes = (WorkflowResult.Disabled == res);
            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.IsFileFolderCacheEmpty - " + ex.ToString());
            }
            return bRes;
        }

        /// <summary>
        /// Calls the engine's IsBlacklisted directly rather than ExecuteRule and returns true only
        /// for Enabled; with no try/catch here, engine exceptions reach the caller.
        /// </summary>
        public bool IsBlacklisted(string sourcePath, string sourceFile, uint attrib)
        {
            if (Rules.IsBlacklisted(sourcePath, sourceFile, attrib) !=
                WorkflowResult.Enabled)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Normalizes source the same way as the retrieve folder, with PathAsVolume and a trailing
        /// separator, before asking GetIncludedCategories for it.
        /// </summary>
        public bool ShouldTally(string source)
        {
            source = VolumeInfo.PathAsVolume(source);
            if (!source.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                source = string.Concat(source,
                    System.IO.Path.DirectorySeparatorChar);
            }
            CategoryFlags categoryFlags =
                Rules.GetIncludedCategories(source);
            // True only when the returned mask shares no bit with CategoryFlags.All; any shared
            // bit gives false.
            return ((0 == (((int)CategoryFlags.All) & (int)categoryFlags)));
        }

        /// <summary>
        /// Unlike the other IsCategoryIncludedByUser callers, Category arrives here as an int
        /// rather than a CategoryFlags value.
        /// </summary>
        private bool CheckCategory(int categoryType, string sourceVolume,
            string destinationVolume, string userName)
        {
            bool bRes = false;
            try
            {
                var data = new WDDictionary();
                data.RemoveAll();
                data.Add("User", userName);
                data.Add("Source", sourceVolume);
                data.Add("Destination", destinationVolume);
                data.Add("Category", categoryType);
                WorkflowResult res =
                    Rules.ExecuteRule("IsCategoryIncludedByUser", data);
                // Explicit or implicit inclusion counts as selected; exclusions, other results and
                // exceptions count as not selected.
                bRes = ((WorkflowResult.IncludedExplicit == res) ||
                        (WorkflowResult.IncludedImplicit == res));

            }
            catch (Exception ex)
            {
                Utilities.ApplicationLog.Instance.LogEvent(
                    "RulesEngineProxy.CheckCategory - " + ex.ToString());
            }
            return bRes;
        }
    }
}

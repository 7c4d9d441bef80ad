using System;
using System.IO;
using System.Runtime.InteropServices;
using MIVIRIO;
using WDCollections;

namespace WDBackupService
{
    public interface IBackupRules
    {
        WorkflowResult ExecuteRule(string strRuleName, object punk);

        WorkflowResult IsBlacklisted(string bstrSourcePath, string bstrSourceFile, uint dwAttributes);

        CategoryFlags GetIncludedCategories(string bstrSource);

        bool ShouldOnBoard(string bstrUser);
    }

    /// <summary>
    /// The rules engine (WDBackupLibrary.BackupRules) for the user interface and BackupTask.
    /// </summary>
    [Guid("59484148-65C9-4467-A092-3F8380023772")]
    public class BackupRules : IBackupRules
    {
        private readonly object _sync = new object();
        private WDBackupLibrary.BackupRules _rules;

        /// <summary>
        /// The lock covers only the lazy creation of the rules object, so concurrent first calls
        /// create one instance; the rule calls run unlocked.
        /// </summary>
        private WDBackupLibrary.BackupRules Rules
        {
            get
            {
                lock (_sync)
                {
                    if (null == _rules)
                    {
                        _rules = new WDBackupLibrary.BackupRules();
                    }
                    return _rules;
                }
            }
        }

        public WorkflowResult ExecuteRule(string strRuleName, object punk)
        {
            try
            {
                return (WorkflowResult)Rules.ExecuteRule(strRuleName, (WDDictionary)punk);
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CBackupRules::ExecuteRule", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Skip when the path or file matches an exclusion, else Continue.
        /// </summary>
        public WorkflowResult IsBlacklisted(string bstrSourcePath, string bstrSourceFile, uint dwAttributes)
        {
            try
            {
                // A null file is treated as an empty file name, so only the path is checked.
                return Rules.IsBlacklisted(bstrSourcePath, bstrSourceFile ?? string.Empty, (ValteFen.Functions.ItemAttributes)dwAttributes)
                    ? WorkflowResult.Skip : WorkflowResult.Continue;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CBackupRules::IsBlacklisted", ex.Message);
                throw;
            }
        }

        public CategoryFlags GetIncludedCategories(string bstrSource)
        {
            try
            {
                return (CategoryFlags)(int)Rules.GetIncludedCategories(bstrSource);
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CBackupRules::GetIncludedCategories", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// True when the user has no rules yet: no legacy rules database waits for import and
        /// the rules engine holds no rule of the user.
        /// </summary>
        public bool ShouldOnBoard(string bstrUser)
        {
            try
            {
                WDBackupLibrary.BackupRules rules = Rules;
                // If the legacy rules database exists, the user is taken as having rules without
                // reading the rules object.
                if (System.IO.File.Exists(WDBackupManager.LegacyRulesPath))
                {
                    return false;
                }
                return !rules.UserHasAnyRules(bstrUser);
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CBackupRules::ShouldOnBoard", ex.Message);
                throw;
            }
        }
    }
}

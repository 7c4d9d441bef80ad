using System;
using System.IO;
using System.Runtime.InteropServices;
using MIVIRIO;

namespace WDBackupService
{
    public interface IBackupRules
    {
        WorkflowResult ExecuteRule(string strRuleName, object punk);

        WorkflowResult IsBlacklisted(string bstrSourcePath, string bstrSourceFile, uint dwAttributes);

        CategoryFlags GetIncludedCategories(string bstrSource);

        long GetDirectoryId(string bstrDestination);

        bool ShouldOnBoard(string bstrUser);
    }

    /// <summary>
    /// The rules engine (WDBackupLibrary.BackupRules) for the user interface and BackupTask.
    /// </summary>
    [Guid("59484148-65C9-4467-A092-3F8380023772")]
    public class BackupRules : IBackupRules
    {
        private readonly object _sync = new object();
        private object _rules;

        /// <summary>
        /// The lock covers only the lazy creation of the rules object, so concurrent first calls
        /// create one instance; the rule calls run unlocked.
        /// </summary>
        private object Rules
        {
            get { throw new NotImplementedException(); }
        }

        public WorkflowResult ExecuteRule(string strRuleName, object punk)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Skip when the path or file matches an exclusion, else Continue.
        /// </summary>
        public WorkflowResult IsBlacklisted(string bstrSourcePath, string bstrSourceFile, uint dwAttributes)
        {
            throw new NotImplementedException();
        }

        public CategoryFlags GetIncludedCategories(string bstrSource)
        {
            throw new NotImplementedException();
        }

        public long GetDirectoryId(string bstrDestination)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// True when the user has no rules yet: no legacy rules database waits for import and
        /// the rules engine holds no rule of the user.
        /// </summary>
        public bool ShouldOnBoard(string bstrUser)
        {
            throw new NotImplementedException();
        }
    }
}

// Stands for the native NTFS change journal (USN journal) reader of the Windows host, which
// WDFileWatcher kept in native code (FSCTL_QUERY_USN_JOURNAL / FSCTL_READ_USN_JOURNAL on the
// volume). No such journal exists here: this stand-in reports none, so the backup engine scans
// the whole source instead of playing changes back.
namespace WDFileWatcher
{
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Win32 ERROR_JOURNAL_NOT_ACTIVE: the volume has no change journal.
        /// </summary>
        internal const uint ERROR_JOURNAL_NOT_ACTIVE = 1179;

        /// <summary>
        /// There is no journal to position at the journal ID and USN, so this is always false.
        /// </summary>
        internal static bool InitializeForPlayback(ChangeJournalNative* journal, ulong journalID, long usn)
        {
            return false;
        }

        /// <summary>
        /// Reads no changes (no notification is raised) and reports that the volume has no
        /// active journal.
        /// </summary>
        internal static uint NotifyChanges(ChangeJournalNative* journal)
        {
            return ERROR_JOURNAL_NOT_ACTIVE;
        }
    }
}

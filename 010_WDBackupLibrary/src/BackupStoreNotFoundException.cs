/*
 * Adds no state to DirectoryNotFoundException, so handlers that catch that base type also catch
 * this one.
 */
using System.IO;

namespace WDBackupLibrary
{
    class BackupStoreNotFoundException : DirectoryNotFoundException
    {
        public BackupStoreNotFoundException()
            : base()
        {
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using MIVIRIO;
using WDBackupLibrary;

namespace WDBackupService
{
    /// <summary>
    /// The files that failed to back up from a source (or from every source of a destination) to
    /// a destination: Count gathers them, Error reads one.
    /// </summary>
    [Guid("27F6C88F-7ED8-4BBD-9129-D5187563B1B1")]
    public class BackupErrors
    {
        // Rows of (SourceID, FileID); SourceID is the index of the row's source in _sources.
        // Rows accumulate across calls on the same object: neither is ever cleared.
        private DataTable _table = new DataTable();
        private readonly List<string> _sources = new List<string>();

        public uint Count(string bstrSource, string bstrDestination)
        {
            try
            {
                List<string> sources = new List<string>();
                // With no source, every source recorded for the destination is checked.
                if (!string.IsNullOrEmpty(bstrSource))
                {
                    sources.Add(bstrSource);
                }
                else
                {
                    sources.AddRange(new WDBackupLibrary.BackupRules().GetDestinationFileFolderSources(bstrDestination));
                }
                foreach (string item in sources)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        SourceManifest.GetErrors(item, bstrDestination, ref _table, _sources.Count);
                        _sources.Add(item);
                    }
                }
                return (uint)_table.Rows.Count;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupErrors::Count", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// The index-th failed file: its source, name, directory, size, error and the time it
        /// failed (a FILETIME).
        /// </summary>
        public void Error(int index, out string source, out string file, out long directoryId, out long bytes, out int hResult, out ulong failed)
        {
            try
            {
                DataRow row = _table.Rows[index];
                source = _sources[Convert.ToInt32(row["SourceID"])];
                BackupErrorItem item = SourceManifest.GetBackupErrorItem(source, Convert.ToInt64(row["FileID"]));
                file = item.Name;
                directoryId = item.DirectoryID;
                bytes = item.Bytes;
                hResult = item.HResult;
                failed = (ulong)item.Failed;
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("BackupErrors::Error", ex.ToString());
                throw;
            }
        }
    }
}

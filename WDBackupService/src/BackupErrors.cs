using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using MIVIRIO;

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
            throw new NotImplementedException();
        }

        /// <summary>
        /// The index-th failed file: its source, name, directory, size, error and the time it
        /// failed (a FILETIME).
        /// </summary>
        public void Error(int index, out string source, out string file, out long directoryId, out long bytes, out int hResult, out ulong failed)
        {
            throw new NotImplementedException();
        }
    }
}

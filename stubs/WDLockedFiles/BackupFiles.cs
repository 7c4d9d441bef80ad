// Stand-in for the VSS.NET COM server WDLockedFiles.BackupFiles (CLSID C8A21E00-DF29-489B-A4A8-D249B28F6D69),
// which snapshots volumes through the Windows Volume Shadow Copy service. That service is the Windows
// host's; here no snapshot is taken and OpenFileStream opens the live file for reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace WDLockedFiles
{
    public class BackupFiles : IBackupFiles
    {
        /// <summary>
        /// The streams handed out since the snapshot was taken; CloseSnapshot releases them.
        /// </summary>
        private readonly List<FileStream> _files = new List<FileStream>();
        private string[] _volumes;

        public void SnapshotVolumes(string[] volumes, uint context)
        {
            if (_volumes != null) throw new InvalidOperationException("A snapshot set is already open.");
            _volumes = volumes;
        }

        public void CloseSnapshot(bool vbSucceeded)
        {
            lock (_files)
            {
                foreach (var file in _files) file.Dispose();
                _files.Clear();
            }
            _volumes = null;
        }

        public IStream OpenFileStream(string bstrFile)
        {
            if (_volumes == null) throw new InvalidOperationException("No snapshot set is open.");
            // Files other programs hold open are read as they are; nothing is locked out.
            var file = new FileStream(bstrFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            lock (_files) _files.Add(file);
            return new FileIStream(file);
        }
    }
}

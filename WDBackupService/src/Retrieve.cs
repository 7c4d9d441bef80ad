using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using MIVIRIO;
using ValteFen.Factories;
using ValteFen.Functions;

namespace WDBackupService
{
    /// <summary>
    /// Reads backups back: the stores and items on a backup drive (the source session) and the
    /// copy of a backed up file to where it is retrieved to (the destination session).
    /// </summary>
    [Guid("279EC379-63FD-4F19-9069-882068B1B074")]
    public class Retrieve
    {
        private const string StoreFolder = "DALMEVIA SmartWare.swstor";
        private const string MetaDataFile = ".com.wdc.metadata.xml";

        private ISession _sourceSession;
        private ISession _destinationSession;

        private static Exception Innermost(Exception e)
        {
            throw new NotImplementedException();
        }

        private static ISession OpenSession(string path, string configPath)
        {
            throw new NotImplementedException();
        }

        public void SetSourceSession(string path, string configPath)
        {
            throw new NotImplementedException();
        }

        public void SetDestinationSession(string path, string configPath)
        {
            throw new NotImplementedException();
        }

        private static object ReadMetaData(IFile file)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The stores on the source session: each volume folder with a metadata file under a
        /// machine folder of the store folder.
        /// </summary>
        public BackupStores StoresOnSource()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The files and folders of one folder of a store on the source session.
        /// </summary>
        public IItems Items(string storePath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Totals of the backups on the destination of volumes other than source, read from the
        /// stores' metadata files. Failures are logged and leave the totals summed so far.
        /// </summary>
        public void OtherBackups(string src, string dst, string configPath, out long files, out long bytes)
        {
            throw new NotImplementedException();
        }

        public bool DestinationFileExists(string dstFile)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copies a file of the source session over the destination session's file, with its
        /// attributes, its three UTC times and (best effort) its access control.
        /// </summary>
        public void Copy(string srcFile, string dstFile)
        {
            throw new NotImplementedException();
        }
    }
}

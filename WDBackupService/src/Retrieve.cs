using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using MIVIRIO;
using ValteFen.Factories;
using ValteFen.Functions;
using WDUtilities;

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
            while (e.InnerException != null)
            {
                e = e.InnerException;
            }
            return e;
        }

        private static ISession OpenSession(string path, string configPath)
        {
            ISession session = SessionFactory.GetSession(path, configPath, null);
            // Login is attempted only for sessions that support authentication.
            ISessionAuthentication authentication = session as ISessionAuthentication;
            if (null != authentication)
            {
                authentication.Login();
            }
            return session;
        }

        public void SetSourceSession(string path, string configPath)
        {
            try
            {
                _sourceSession = OpenSession(path, configPath);
            }
            catch (Exception pe)
            {
                // On failure the slot is cleared, so later calls never use a session that did
                // not finish logging in.
                _sourceSession = null;
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::put_SourceSession", e.Message);
                throw e;
            }
        }

        public void SetDestinationSession(string path, string configPath)
        {
            try
            {
                _destinationSession = OpenSession(path, configPath);
            }
            catch (Exception pe)
            {
                _destinationSession = null;
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::put_DestinationSession", e.Message);
                throw e;
            }
        }

        private static SerializableDictionary ReadMetaData(IFile file)
        {
            using (Stream stream = new MemoryStream())
            {
                using (IStream s = file.OpenRead())
                {
                    new dotNetStream(stream).Write(s, System.Threading.CancellationToken.None);
                }
                // Rewound after filling, or the reader would start at the end and read nothing.
                stream.Seek(0, SeekOrigin.Begin);
                return SerializableDictionary.FromString(new StreamReader(stream).ReadToEnd());
            }
        }

        /// <summary>
        /// The stores on the source session: each volume folder with a metadata file under a
        /// machine folder of the store folder.
        /// </summary>
        public BackupStores StoresOnSource()
        {
            BackupStores stores = new BackupStores();
            try
            {
                IFolder storeFolder = _sourceSession.Folder.Folder(StoreFolder + "\\");
                if (!storeFolder.Exists)
                {
                    return stores;
                }
                foreach (ValteFen.Functions.IItem machine in storeFolder.Items(FilterBy.fbFoldersOnly, "*"))
                {
                    IFolder machineFolder = machine as IFolder;
                    if (null == machineFolder)
                    {
                        continue;
                    }
                    foreach (ValteFen.Functions.IItem volume in machineFolder.Items(FilterBy.fbFoldersOnly, "*"))
                    {
                        IFolder volumeFolder = volume as IFolder;
                        if (null == volumeFolder || !volumeFolder.File(MetaDataFile).Exists)
                        {
                            continue;
                        }
                        SerializableDictionary metaData = ReadMetaData(volumeFolder.File(MetaDataFile));
                        BackupStore store = new BackupStore();
                        store.Machine = machine.Name.TrimEnd('\\', '/');
                        store.StorePath = volumeFolder.FullName;
                        store.Volume = metaData.ContainsKey("volume") ? Convert.ToString(metaData["volume"]) : string.Empty;
                        store.DriveName = metaData.ContainsKey("partition") ? Convert.ToString(metaData["partition"]) : string.Empty;
                        stores.Add(store);
                    }
                }
            }
            catch (Exception pe)
            {
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::StoresOnSource", e.Message);
                throw e;
            }
            return stores;
        }

        /// <summary>
        /// The files and folders of one folder of a store on the source session.
        /// </summary>
        public IItems Items(string storePath)
        {
            try
            {
                return new Items(_sourceSession.Folder.Folder(storePath).Items(FilterBy.All, "*"));
            }
            catch (Exception pe)
            {
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::Items", e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Totals of the backups on the destination of volumes other than source, read from the
        /// stores' metadata files. Failures are logged and leave the totals summed so far.
        /// </summary>
        public void OtherBackups(string src, string dst, string configPath, out long files, out long bytes)
        {
            files = 0;
            bytes = 0;
            try
            {
                ISession destinationSession = OpenSession(dst, configPath);

                // A missing destination folder is not an error here. The totals simply stay 0.
                if (destinationSession != null && destinationSession.Folder != null && destinationSession.Folder.Exists)
                {
                    IFolder bes = destinationSession.Folder.Folder(StoreFolder + "\\");
                    foreach (ValteFen.Functions.IItem it in bes.Items(FilterBy.fbFoldersOnly, "*"))
                    {
                        // A folder of the store counts as a machine only if it holds the metadata
                        // file.
                        IFolder machine = it as IFolder;
                        if (null == machine || !machine.File(MetaDataFile).Exists)
                        {
                            continue;
                        }
                        foreach (ValteFen.Functions.IItem it2 in machine.Items(FilterBy.fbFoldersOnly, "*"))
                        {
                            IFolder backupFolder = it2 as IFolder;
                            if (null == backupFolder || !backupFolder.File(MetaDataFile).Exists)
                            {
                                continue;
                            }
                            SerializableDictionary dic = ReadMetaData(backupFolder.File(MetaDataFile));
                            // Backups whose recorded volume matches the source are skipped, so
                            // only other volumes' backups are totaled.
                            if (dic.ContainsKey("volume") && 0 != string.Compare(src, Convert.ToString(dic["volume"]), true))
                            {
                                // When both keys exist, the total key wins over the plain one.
                                if (dic.ContainsKey("totalBytes"))
                                {
                                    bytes += (long)Convert.ToUInt64(dic["totalBytes"]);
                                }
                                else if (dic.ContainsKey("bytes"))
                                {
                                    bytes += (long)Convert.ToUInt64(dic["bytes"]);
                                }
                                if (dic.ContainsKey("totalFiles"))
                                {
                                    files += (long)Convert.ToUInt64(dic["totalFiles"]);
                                }
                                else if (dic.ContainsKey("files"))
                                {
                                    files += (long)Convert.ToUInt64(dic["files"]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLogger.Singleton.LogError("CRetrieve::OtherBackups", Innermost(ex).Message);
            }
        }

        public bool DestinationFileExists(string dstFile)
        {
            try
            {
                return _destinationSession.Folder.File(dstFile).Exists;
            }
            catch (Exception pe)
            {
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::Exists", e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Copies a file of the source session over the destination session's file, with its
        /// attributes, its three UTC times and (best effort) its access control.
        /// </summary>
        public void Copy(string srcFile, string dstFile)
        {
            try
            {
                IFile gxfSrcFile = _sourceSession.Folder.File(srcFile);
                IFile gxfDstFile = _destinationSession.Folder.File(dstFile);
                gxfDstFile.Parent.Create(gxfSrcFile.Parent);
                gxfDstFile.Copy(gxfSrcFile, true);

                // Attributes and times are applied after the copy, because writing the content
                // would otherwise change the destination times.
                gxfDstFile.Attributes = gxfSrcFile.Attributes;
                gxfDstFile.CreationTimeUTC = gxfSrcFile.CreationTimeUTC;
                gxfDstFile.LastWriteTimeUTC = gxfSrcFile.LastWriteTimeUTC;
                gxfDstFile.LastAccessTimeUTC = gxfSrcFile.LastAccessTimeUTC;

                try
                {
                    if (null != gxfSrcFile.AccessControl)
                    {
                        gxfDstFile.AccessControl = gxfSrcFile.AccessControl;
                    }
                }
                catch (Exception) { }
            }
            catch (Exception pe)
            {
                Exception e = Innermost(pe);
                EventLogger.Singleton.LogError("CRetrieve::Copy", e.Message);

                HttpWebResponse res = (e is WebException) ? ((WebException)e).Response as HttpWebResponse : null;
                if (null != res)
                {
                    // 507 (Insufficient Storage) becomes the Win32 disk-full error; any other
                    // status is ORed into the fixed base.
                    int status = (int)res.StatusCode;
                    throw new COMException(e.Message, (507 == status) ? unchecked((int)0x80070027) : (status | unchecked((int)0x80040000)));
                }
                throw e;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

using ValteFen.Functions;

namespace WDBackupLibrary
{
    /// <summary>
    /// Maps source items to destination items by removing the source session base path from the
    /// transport path.
    /// </summary>
    static class ItemExtension
    {
        public static IFolder GetDestinationItem(this IFolder item, BackupSourceToDestination pair)
        {
            // Assumes TransportPath starts with the base path; only the length is removed, and a
            // shorter path throws.
            string path = item.TransportPath.Remove(0, pair.SourceSession.BasePath.Length);
            IFolder dstfolder = pair.DestinationStore.Folder(path);
            return dstfolder;
        }

        public static IFile GetDestinationItem(this IFile item, BackupSourceToDestination pair)
        {
            string path = item.TransportPath.Remove(0, pair.SourceSession.BasePath.Length);
            IFile dstfile = pair.DestinationStore.File(path);
            return dstfile;
        }

        public static IFile GetTempDestinationItem(this IFile item, BackupSourceToDestination pair)
        {
            // Same relative path with ".tmp" added, giving a staging name beside the final file.
            string path = item.TransportPath.Remove(0, pair.SourceSession.BasePath.Length) + ".tmp";
            IFile dstfile = pair.DestinationStore.File(path);
            return dstfile;
        }

        /// <summary>
        /// Returns true when dst is missing, differs in size, or differs in write time at
        /// whole-second precision.
        /// </summary>
        public static bool Changed(this IFile src, IFile dst, string[] tokens, long destinationID)
        {
            if (dst.Exists == false)
            {
                return true;    // Destination file doesn't exist
            }

            if (src.Size != dst.Size)
            {
                return true;    // File size difference
            }

            // Formatting to seconds drops sub-second differences between file systems.
            string srcModSystemTime = src.LastWriteTimeUTC.ToString("yyyyMMddHHmmss");

            #region Get FILETIME and convert it into SYSTEMTIME to comapre between source and destination

            // Check if the file information was saved first on the source and could be recalled later
            // The code will resolve differences when we have to handle daylight-saving-time offsets
            long filetimeWrite = dst.LastWriteTimeUTC.ToFileTime();
            // The manifest may hold a write time recorded for this destination; it replaces the
            // destination's own time when the file is known.
            long pathid = SourceManifest.GetPathID(src.Session.BasePath, tokens);
            long fileid = SourceManifest.GetFileID(src.Session.BasePath, pathid, src.Name);
            // A file id of -1 means the file is not in the manifest, so the destination's own time
            // is used.
            if (fileid != -1)
            {
                filetimeWrite = SourceManifest.GetFileModifiedDateTimeForDestination(src.Session.BasePath, fileid, destinationID, filetimeWrite);
            }

            // FromFileTimeUtc keeps the destination time in UTC, matching the source side.
            string dstFileTimeSystemTime = DateTime.FromFileTimeUtc(filetimeWrite).ToString("yyyyMMddHHmmss");

            #endregion

            if (srcModSystemTime != dstFileTimeSystemTime)
            {
                return true;    // Modified-Date differences
            }

            return false;
        }

        public static void CopyEx(this IFile dst, IFile src, System.Threading.CancellationToken token, bool overrite = false)
        {
            // Make sure the destination parent path is created
            if (dst.Parent.Exists == false)
            {
                // The destination's parent folder is created from the source parent before the
                // copy, since the copy needs it to exist.
                dst.Parent.Create(src.Parent);
            }

            // Copy the file from source to destination
            var operation = dst.CopyAsync(src, token, true);
            // Blocks until the copy completes; cancellation or failure surfaces here as an
            // exception.
            operation.Wait();

            // Copy source file attributes to destination file
            try { dst.Attributes = src.Attributes; }
            catch { }
            
            try { dst.CreationTimeUTC = src.CreationTimeUTC; }
            catch { }
            
            // Each property is set on its own so that one failure does not stop the others; errors
            // are ignored.
            try { dst.LastWriteTimeUTC = src.LastWriteTimeUTC; }
            catch { }
            
            try { dst.LastAccessTimeUTC = src.LastAccessTimeUTC; }
            catch { }

            // Copy security File ownership and permissions
            try
            {
                // Permissions are copied only when the source exposes them; failures are ignored,
                // as for the other metadata.
                if (src.AccessControl != null)
                {
                    dst.AccessControl = src.AccessControl;
                }
            }
            catch { }
        }
    }
}

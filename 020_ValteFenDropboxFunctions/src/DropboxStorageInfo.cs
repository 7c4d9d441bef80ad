/*
 * Holds storage figures for Dropbox: capacities and folder name are set only internally, and the
 * machine name is always "Dropbox".
 */
using ValteFen.Factories;
using ValteFen.Functions;
using Dropbox.RestApi;
using Dropbox.RestApi.Support;

namespace ValteFenDropbox.Functions
{
    public class DropboxStorageInfo : IStorageInfo
    {
        public ulong TotalCapacity { get; internal set; }
        public ulong FreeCapacity { get; internal set; }
        public string MachineName { get { return "Dropbox"; } }
        public string FolderName { get; internal set; }

        public DropboxStorageInfo()
        {
        }
    }
}

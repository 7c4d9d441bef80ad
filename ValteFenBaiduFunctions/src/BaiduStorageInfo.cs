/*
 * Holds the quota figures that BaiduSession reports; only this assembly sets them, and the machine
 * name is fixed.
 */
using ValteFen.Functions;

namespace ValteFenBaidu.Functions
{
    public class BaiduStorageInfo : IStorageInfo
    {
        public ulong TotalCapacity { get; internal set; }
        public ulong FreeCapacity { get; internal set; }
        public string MachineName { get { return "Baidu"; } }
        public string FolderName { get; internal set; }
    }
}

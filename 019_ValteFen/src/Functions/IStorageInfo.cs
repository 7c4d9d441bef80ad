namespace ValteFen.Functions
{
    /// <summary>
    /// Capacity in bytes and the names under which a session's storage is shown.
    /// </summary>
    public interface IStorageInfo
    {
        ulong TotalCapacity { get; }

        ulong FreeCapacity { get; }

        string MachineName { get; }

        string FolderName { get; }
    }
}

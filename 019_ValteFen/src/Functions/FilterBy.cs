using System;

namespace ValteFen.Functions
{
    /// <summary>
    /// Which entries a folder listing returns. The callers name the same values in more than one
    /// way (File and Files, Directory, Folder and fbFoldersOnly); each pair is one value.
    /// </summary>
    [Flags]
    public enum FilterBy
    {
        File = 0x1,
        Files = File,
        Directory = 0x2,
        Folder = Directory,
        fbFoldersOnly = Directory,
        All = File | Directory
    }
}

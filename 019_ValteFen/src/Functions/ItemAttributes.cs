using System;

namespace ValteFen.Functions
{
    /// <summary>
    /// Item attributes carry the Win32 file attribute bits, so the numeric entries of the blacklist
    /// ("2", "4", "256", "1024") parse to the matching flag. All stands for any item, a file or a
    /// folder, like FilterBy.All; attributes that cannot be read are all bits set (-1 as int).
    /// </summary>
    [Flags]
    public enum ItemAttributes : uint
    {
        None = 0x0,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
        Normal = 0x80,
        Temporary = 0x100,
        ReparsePoint = 0x400,
        All = Directory | Normal
    }
}

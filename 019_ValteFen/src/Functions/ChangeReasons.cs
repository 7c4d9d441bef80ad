using System;

namespace ValteFen.Functions
{
    /// <summary>
    /// The reasons a journal reports for a changed item: the change journal reason bits, plus
    /// AttributeChange (an item met by a full scan) and Deleted (an entry from a cloud delta),
    /// which have bits of their own.
    /// </summary>
    [Flags]
    public enum ChangeReasons : uint
    {
        DataOverwrite = 0x00000001,
        DataExtend = 0x00000002,
        DataTruncation = 0x00000004,
        NamedDataOverwrite = 0x00000010,
        NamedDataExtend = 0x00000020,
        NamedDataTruncation = 0x00000040,
        FileCreate = 0x00000100,
        FileDelete = 0x00000200,
        ExtendedAttributesChange = 0x00000400,
        SecurityChange = 0x00000800,
        RenameOldName = 0x00001000,
        RenameNewName = 0x00002000,
        IndexableChange = 0x00004000,
        BasicInfoChange = 0x00008000,
        HardLinkChange = 0x00010000,
        CompressionChange = 0x00020000,
        EncryptionChange = 0x00040000,
        ObjectIdChange = 0x00080000,
        ReparsePointChange = 0x00100000,
        StreamChange = 0x00200000,
        AttributeChange = 0x20000000,
        Deleted = 0x40000000,
        Close = 0x80000000
    }
}

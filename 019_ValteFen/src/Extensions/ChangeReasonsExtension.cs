/*
 * Extension predicates on ChangeReasons that each test one reason flag in a combined value. Every
 * method casts the value and its flag to uint, masks the value with the flag and compares the
 * result with the flag. Several predicates can therefore be true for the same value, and bits
 * outside the tested flag never change the answer.
 */
using ValteFen.Functions;

namespace ValteFen.Extensions
{
    public static class ChangeReasonsExtension
    {

        /// <summary>
        /// True only when every bit of BasicInfoChange is present in reason; for BasicInfoChange |
        /// Close, this method and Close both return true while DataExtend returns false.
        /// </summary>
        public static bool BasicInfoChange(this ChangeReasons reason)
        {
            // Comparing the masked value with the flag, not with zero, means a flag made of
            // several bits counts only when all of them are set.
            return (uint)ChangeReasons.BasicInfoChange == ((uint)reason & (uint)ChangeReasons.BasicInfoChange);
        }

        public static bool Close(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.Close == ((uint)reason & (uint)ChangeReasons.Close));
        }

        public static bool CompressionChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.CompressionChange == ((uint)reason & (uint)ChangeReasons.CompressionChange));
        }

        /// <summary>
        /// DataExtend, DataOverwrite and DataTruncation are tested separately, so a value carrying
        /// more than one of them makes each matching predicate return true.
        /// </summary>
        public static bool DataExtend(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.DataExtend == ((uint)reason & (uint)ChangeReasons.DataExtend));
        }

        public static bool DataOverwrite(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.DataOverwrite == ((uint)reason & (uint)ChangeReasons.DataOverwrite));
        }

        public static bool DataTruncation(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.DataTruncation == ((uint)reason & (uint)ChangeReasons.DataTruncation));
        }

        public static bool ExtendedAttributesChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.ExtendedAttributesChange == ((uint)reason & (uint)ChangeReasons.ExtendedAttributesChange));
        }

        public static bool EncryptionChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.EncryptionChange == ((uint)reason & (uint)ChangeReasons.EncryptionChange));
        }

        /// <summary>
        /// FileCreate and FileDelete are independent mask tests, so both can be true for one value.
        /// </summary>
        public static bool FileCreate(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.FileCreate == ((uint)reason & (uint)ChangeReasons.FileCreate));
        }
        public static bool FileDelete(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.FileDelete == ((uint)reason & (uint)ChangeReasons.FileDelete));
        }
        public static bool HardLinkChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.HardLinkChange == ((uint)reason & (uint)ChangeReasons.HardLinkChange));
        }
        public static bool IndexableChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.IndexableChange == ((uint)reason & (uint)ChangeReasons.IndexableChange));
        }
        /// <summary>
        /// The Named* predicates test only their own flags, so the result depends on which bits the
        /// Named* enum members hold, not on the plain Data* members.
        /// </summary>
        public static bool NamedDataExtend(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.NamedDataExtend == ((uint)reason & (uint)ChangeReasons.NamedDataExtend));
        }
        public static bool NamedDataOverwrite(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.NamedDataOverwrite == ((uint)reason & (uint)ChangeReasons.NamedDataOverwrite));
        }
        public static bool NamedDataTruncation(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.NamedDataTruncation == ((uint)reason & (uint)ChangeReasons.NamedDataTruncation));
        }
        public static bool ObjectIdChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.ObjectIdChange == ((uint)reason & (uint)ChangeReasons.ObjectIdChange));
        }
        /// <summary>
        /// RenameNewName and RenameOldName are separate checks, so callers that must tell the two
        /// sides of a rename apart test each one.
        /// </summary>
        public static bool RenameNewName(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.RenameNewName == ((uint)reason & (uint)ChangeReasons.RenameNewName));
        }
        public static bool RenameOldName(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.RenameOldName == ((uint)reason & (uint)ChangeReasons.RenameOldName));
        }
        public static bool ReparsePointChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.ReparsePointChange == ((uint)reason & (uint)ChangeReasons.ReparsePointChange));
        }
        public static bool SecurityChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.SecurityChange == ((uint)reason & (uint)ChangeReasons.SecurityChange));
        }
        public static bool StreamChange(this ChangeReasons reason)
        {
            return ((uint)ChangeReasons.StreamChange == ((uint)reason & (uint)ChangeReasons.StreamChange));
        }
    }
}

/*
 * Declares the COM interface to the snapshot object, with dispatch IDs, so volumes can be
 * snapshotted, files read from the snapshot and the snapshot closed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace WDLockedFiles
{
	// Type declarations taken from VSS.NET Interop Assembly

    [ComImport]
    [Guid("CACDB2DA-E151-4B4A-A578-0A231F5CC803")]
    public interface IBackupFiles
    {
        /// <summary>
        /// Volume names cross as a SAFEARRAY of BSTRs.
        /// </summary>
        [DispId(1)]
        void SnapshotVolumes([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] string[] volumes, [In] uint context);

        [DispId(5)]
        void CloseSnapshot(bool vbSucceeded);

        /// <summary>
        /// Returns a COM IStream over the named file, marshalled as an interface pointer.
        /// </summary>
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IStream OpenFileStream([In, MarshalAs(UnmanagedType.BStr)] string bstrFile);
    }
}

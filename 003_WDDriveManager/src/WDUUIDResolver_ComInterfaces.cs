/*
 * Declares COM interop views of a NAS drive and a drive collection; drive properties are read-only
 * strings fetched by dispatch ID and marshaled from BSTRs, and the collection is enumerable from
 * .NET.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;

namespace WDDriveManager
{
    /// <summary>
    /// TypeIdentifier with the GUID makes this interface type-equivalent to the COM interface
    /// bearing that GUID.
    /// </summary>
    [ComImport]
    [Guid("2CDA1DD2-6149-4725-89BC-65E061A2E4C8")]
    [TypeIdentifier]
    public interface INASDrive
    {
      string FriendlyName //read only property
      {
          [DispId(1001)]
          [return: MarshalAs(UnmanagedType.BStr)]
          get;
      }

      string UniqueDeviceName //read only property
      {
          [DispId(1008)]
          [return: MarshalAs(UnmanagedType.BStr)]
          get;
      }

      string IPAddress //read only property
      {
          [DispId(1011)]
          [return: MarshalAs(UnmanagedType.BStr)]
          get;
      }


    }




    [ComImport]
    [TypeIdentifier]
    [Guid("0E5A1E55-6E90-481C-9D42-613B26B76EC7")]
    public interface INASDrives : IEnumerable
    {
        /// <summary>
        /// Dispatch ID -4 is the standard new-enum member; the marshaler wraps the returned COM
        /// enumerator as an IEnumerator so foreach works.
        /// </summary>
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();

        int Count //read only property
        {
            get;
        }
    }



}

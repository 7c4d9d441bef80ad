/*
 * Declares a daily-interval structure and an IUnknown-based COM enumerator of scheduler work
 * items, whose PreserveSig methods hand back raw HRESULT codes rather than throwing exceptions.
 */
using System;
using System.Runtime.InteropServices;
using TaskScheduler;

namespace WDBackupLibrary.Scheduler
{
	public struct DAILY
	{
	  public UInt16 DaysInterval;
	}

	[Guid("148BD528-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IEnumWorkItems
	{
	  [PreserveSig]
	  Int32 Next(UInt32 celt, out IntPtr names, out UInt32 namecount);

	  [PreserveSig]
	  Int32 Skip(UInt32 celt);

	  [PreserveSig]
	  Int32 Reset();

	  [PreserveSig]
	  Int32 Clone([MarshalAs(UnmanagedType.IUnknown)] out Object EnumWorkItems);
	}
}

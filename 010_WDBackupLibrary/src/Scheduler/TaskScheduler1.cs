/*
 * Declares the Task Scheduler 1.0 COM interfaces, with the structs they marshal, so managed code
 * can drive the native scheduler. ITaskScheduler creates or opens a named work item and hands it
 * back as a plain IUnknown object, which the caller casts to ITask. ITask.CreateTrigger likewise
 * yields an object cast to ITaskTrigger, which is filled from a TASK_TRIGGER built by
 * CreateInstance. With PreserveSig, failures come back as negative return codes instead of
 * exceptions, and text outputs arrive as raw pointers that the caller must read.
 */
using System;
using System.Runtime.InteropServices;

namespace WDBackupLibrary.Scheduler
{
	/// <summary>
	/// Task Scheduler 1.0 (mstask) interop used by BackupScheduler on XP. The interfaces are
	/// IUnknown-based, so every method is declared in vtable order, and return HRESULTs.
	/// </summary>
	[Guid("148BD527-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface ITaskScheduler
	{
	  [PreserveSig] Int32 SetTargetComputer([MarshalAs(UnmanagedType.LPWStr)] string computer);
	  [PreserveSig] Int32 GetTargetComputer(out IntPtr computer);
	  /// <summary>
	  /// The enumerator comes back untyped, so the caller casts it to whatever interface it
	  /// declares for it.
	  /// </summary>
	  [PreserveSig] Int32 Enum([MarshalAs(UnmanagedType.IUnknown)] out Object enumWorkItems);
	  [PreserveSig] Int32 Activate([MarshalAs(UnmanagedType.LPWStr)] string name, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out Object unk);
	  [PreserveSig] Int32 Delete([MarshalAs(UnmanagedType.LPWStr)] string name);
	  /// <summary>
	  /// rclsid picks the kind of work item to create and riid picks the interface returned in unk.
	  /// The new item is not stored until it is saved.
	  /// </summary>
	  [PreserveSig] Int32 NewWorkItem([MarshalAs(UnmanagedType.LPWStr)] string name, [In] ref Guid rclsid, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out Object unk);
	  /// <summary>
	  /// Stores an item built elsewhere under the given name.
	  /// </summary>
	  [PreserveSig] Int32 AddWorkItem([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.IUnknown)] Object workItem);
	  [PreserveSig] Int32 IsOfType([MarshalAs(UnmanagedType.LPWStr)] string name, [In] ref Guid riid);
	}

	/// <summary>
	/// Interop over IUnknown does not bring in the methods of a base interface, so the
	/// IScheduledWorkItem methods are repeated here first. Dropping or reordering any of them
	/// shifts every later slot and makes calls land on the wrong native method.
	/// </summary>
	[Guid("148BD524-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface ITask
	{
	  // IScheduledWorkItem
	  [PreserveSig] Int32 CreateTrigger(out UInt16 newTrigger, [MarshalAs(UnmanagedType.IUnknown)] out Object trigger);
	  [PreserveSig] Int32 DeleteTrigger(UInt16 trigger);
	  [PreserveSig] Int32 GetTriggerCount(out UInt16 count);
	  [PreserveSig] Int32 GetTrigger(UInt16 trigger, [MarshalAs(UnmanagedType.IUnknown)] out Object taskTrigger);
	  [PreserveSig] Int32 GetTriggerString(UInt16 trigger, out IntPtr text);
	  /// <summary>
	  /// count goes in as the most run times wanted and comes out as the number written to times.
	  /// </summary>
	  [PreserveSig] Int32 GetRunTimes(ref SYSTEMTIME begin, ref SYSTEMTIME end, ref UInt16 count, out IntPtr times);
	  [PreserveSig] Int32 GetNextRunTime(ref SYSTEMTIME next);
	  [PreserveSig] Int32 SetIdleWait(UInt16 idleMinutes, UInt16 deadlineMinutes);
	  [PreserveSig] Int32 GetIdleWait(out UInt16 idleMinutes, out UInt16 deadlineMinutes);
	  [PreserveSig] Int32 Run();
	  [PreserveSig] Int32 Terminate();
	  [PreserveSig] Int32 EditWorkItem(IntPtr parent, UInt32 reserved);
	  [PreserveSig] Int32 GetMostRecentRunTime(out SYSTEMTIME last);
	  [PreserveSig] Int32 GetStatus(out Int32 status);
	  [PreserveSig] Int32 GetExitCode(out UInt32 exitCode);
	  [PreserveSig] Int32 SetComment([MarshalAs(UnmanagedType.LPWStr)] string comment);
	  [PreserveSig] Int32 GetComment(out IntPtr comment);
	  [PreserveSig] Int32 SetCreator([MarshalAs(UnmanagedType.LPWStr)] string creator);
	  [PreserveSig] Int32 GetCreator(out IntPtr creator);
	  /// <summary>
	  /// count is the length in bytes of the block at data.
	  /// </summary>
	  [PreserveSig] Int32 SetWorkItemData(UInt16 count, IntPtr data);
	  [PreserveSig] Int32 GetWorkItemData(out UInt16 count, out IntPtr data);
	  [PreserveSig] Int32 SetErrorRetryCount(UInt16 retryCount);
	  [PreserveSig] Int32 GetErrorRetryCount(out UInt16 retryCount);
	  [PreserveSig] Int32 SetErrorRetryInterval(UInt16 retryInterval);
	  [PreserveSig] Int32 GetErrorRetryInterval(out UInt16 retryInterval);
	  [PreserveSig] Int32 SetFlags(UInt32 flags);
	  [PreserveSig] Int32 GetFlags(out UInt32 flags);
	  /// <summary>
	  /// Passing a null password is the only way to pass a null pointer, since the string is
	  /// marshalled as LPWStr.
	  /// </summary>
	  [PreserveSig] Int32 SetAccountInformation([MarshalAs(UnmanagedType.LPWStr)] string accountName, [MarshalAs(UnmanagedType.LPWStr)] string password);
	  [PreserveSig] Int32 GetAccountInformation(out IntPtr accountName);
	  // ITask
	  [PreserveSig] Int32 SetApplicationName([MarshalAs(UnmanagedType.LPWStr)] string applicationName);
	  [PreserveSig] Int32 GetApplicationName(out IntPtr applicationName);
	  [PreserveSig] Int32 SetParameters([MarshalAs(UnmanagedType.LPWStr)] string parameters);
	  [PreserveSig] Int32 GetParameters(out IntPtr parameters);
	}

	[Guid("148BD52B-A2AB-11CE-B11F-00AA00530503"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface ITaskTrigger
	{
	  [PreserveSig] Int32 SetTrigger([In] ref TASK_TRIGGER trigger);
	  [PreserveSig] Int32 GetTrigger(ref TASK_TRIGGER trigger);
	  [PreserveSig] Int32 GetTriggerString(out IntPtr text);
	}

	/// <summary>
	/// The explicit values match the native numbering, so a value survives marshalling as a 32-bit
	/// integer.
	/// </summary>
	internal enum TASK_TRIGGER_TYPE
	{
	  TASK_TIME_TRIGGER_ONCE = 0,
	  TASK_TIME_TRIGGER_DAILY = 1,
	  TASK_TIME_TRIGGER_WEEKLY = 2,
	  TASK_TIME_TRIGGER_MONTHLYDATE = 3,
	  TASK_TIME_TRIGGER_MONTHLYDOW = 4,
	  TASK_EVENT_TRIGGER_ON_IDLE = 5,
	  TASK_EVENT_TRIGGER_AT_SYSTEMSTART = 6,
	  TASK_EVENT_TRIGGER_AT_LOGON = 7
	}

	public struct WEEKLY
	{
	  public UInt16 WeeksInterval;
	  /// <summary>
	  /// A bit field with one bit per weekday.
	  /// </summary>
	  public UInt16 rgfDaysOfTheWeek;
	}

	public struct MONTHLYDATE
	{
	  /// <summary>
	  /// One bit per day of the month, in 32 bits.
	  /// </summary>
	  public UInt32 rgfDays;
	  public UInt16 rgfMonths;
	}

	public struct MONTHLYDOW
	{
	  public UInt16 wWhichWeek;
	  public UInt16 rgfDaysOfTheWeek;
	  public UInt16 rgfMonths;
	}

	/// <summary>
	/// Every member starts at offset 0, so the union is as large as its largest member. Only the
	/// member that matches TriggerType holds meaningful data.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct TRIGGER_TYPE_UNION
	{
	  [FieldOffset(0)] public DAILY Daily;
	  [FieldOffset(0)] public WEEKLY Weekly;
	  [FieldOffset(0)] public MONTHLYDATE MonthlyDate;
	  [FieldOffset(0)] public MONTHLYDOW MonthlyDOW;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct TASK_TRIGGER
	{
	  /// <summary>
	  /// Filled in by CreateInstance from the marshalled size.
	  /// </summary>
	  public UInt16 cbTriggerSize;
	  public UInt16 Reserved1;
	  public UInt16 wBeginYear;
	  public UInt16 wBeginMonth;
	  public UInt16 wBeginDay;
	  public UInt16 wEndYear;
	  public UInt16 wEndMonth;
	  public UInt16 wEndDay;
	  public UInt16 wStartHour;
	  public UInt16 wStartMinute;
	  public UInt32 MinutesDuration;
	  public UInt32 MinutesInterval;
	  public UInt32 rgFlags;
	  public TASK_TRIGGER_TYPE TriggerType;
	  /// <summary>
	  /// Marshalled inline, so its size counts toward cbTriggerSize and shifts the offsets of the
	  /// two fields after it.
	  /// </summary>
	  public TRIGGER_TYPE_UNION Type;
	  public UInt16 Reserved2;
	  public UInt16 wRandomMinutesInterval;

	  /// <summary>
	  /// The scheduler checks cbTriggerSize, so it is set to the marshalled size.
	  /// </summary>
	  public static TASK_TRIGGER CreateInstance()
	  {
	    TASK_TRIGGER trigger = new TASK_TRIGGER();
	    trigger.cbTriggerSize = (UInt16)Marshal.SizeOf(typeof(TASK_TRIGGER));
	    return trigger;
	  }
	}

	/// <summary>
	/// Mirrors the Win32 SYSTEMTIME: eight 16-bit fields, 16 bytes in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEMTIME
	{
	  public UInt16 Year;
	  public UInt16 Month;
	  /// <summary>
	  /// 0 stands for Sunday.
	  /// </summary>
	  public UInt16 DayOfWeek;
	  public UInt16 Day;
	  public UInt16 Hour;
	  public UInt16 Minute;
	  public UInt16 Second;
	  public UInt16 Milliseconds;
	}
}

/*
 * Declares the Windows Task Scheduler COM interfaces and enums, each marked for type equivalence
 * so it binds to the scheduler's own type by GUID or type-library name, with members tied to
 * dispatch ids. A task is made by calling ITaskService.Connect, then GetFolder and NewTask. The
 * Triggers and Actions collections of the returned definition create typed triggers and an exec
 * action, and Settings and RegistrationInfo are filled in. ITaskFolder.RegisterTaskDefinition then
 * stores the task and returns an IRegisteredTask, whose enabled state and run times can be used
 * afterwards.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TaskScheduler
{
	/// <summary>
	/// Create adds a new action of the given kind to the definition and returns it as IAction. For
	/// TASK_ACTION_EXEC, cast the result to IExecAction to set the program and its arguments.
	/// </summary>
	[ComImport]
  [TypeIdentifier]
  [Guid("02820E19-7B98-4ED2-B2E8-FDCCCEFF619B")]
  [TypeLibType(4096)]
  [DefaultMember("Item")]
  public interface IActionCollection : IEnumerable
  {
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(3)]
    IAction Create([MarshalAs(UnmanagedType.I4), In] _TASK_ACTION_TYPE Type);
  }

  /// <summary>
  /// A task being built, obtained from ITaskService.NewTask. Its four sub-objects are edited in
  /// place, and the whole definition is then passed to ITaskFolder.RegisterTaskDefinition.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("F5BC8FC5-536D-4F77-B852-FBC1356FDEB6")]
  [TypeLibType(4096)]
  public interface ITaskDefinition
  {
    IRegistrationInfo RegistrationInfo { [return: MarshalAs(UnmanagedType.Interface)] [DispId(1)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(1)] set; }
	ITriggerCollection Triggers { [return: MarshalAs(UnmanagedType.Interface)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(2)] set; }
    ITaskSettings Settings { [return: MarshalAs(UnmanagedType.Interface)] [DispId(7)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(7)] set; }
    IActionCollection Actions { [return: MarshalAs(UnmanagedType.Interface)] [DispId(13)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(13)] set; }
  }

  /// <summary>
  /// Comes back from ITriggerCollection.Create(TASK_TRIGGER_DAILY) typed as ITrigger and must be
  /// cast to this interface. Its redeclared Id, Repetition and StartBoundary hide the ITrigger
  /// members of the same name.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("126C5CD8-B288-41D5-8DBF-E491446ADC5C")]
  [TypeLibType(4096)]
  public interface IDailyTrigger : ITrigger
  {
    string Id { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }
    IRepetitionPattern Repetition { [return: MarshalAs(UnmanagedType.Interface)] [DispId(3)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(3)] set; }
    /// <summary>
    /// An ISO 8601 date-time text; its time part sets the time of day each run starts.
    /// </summary>
    string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] [DispId(5)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(5)] set; }
    bool Enabled { [DispId(7)] get; [param: MarshalAs(UnmanagedType.VariantBool), In] [DispId(7)] set; }
    /// <summary>
    /// Number of days between runs: 1 runs every day, 2 every other day. It marshals as a 16-bit
    /// integer, so values above 32767 can't be expressed.
    /// </summary>
    short DaysInterval { [DispId(25)] get; [param: MarshalAs(UnmanagedType.I2), In] [DispId(25)] set; }
  }

  /// <summary>
  /// Fires on chosen weekdays of chosen weeks of chosen months. DaysOfWeek, WeeksOfMonth and
  /// MonthsOfYear are each 16-bit bit masks.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("77D025A3-90FA-43AA-B52E-CDA5499B946A")]
  [TypeLibType(4096)]
  public interface IMonthlyDOWTrigger : ITrigger
  {
    string Id { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }
    string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] [DispId(5)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(5)] set; }
    bool Enabled { [DispId(7)] get; [param: MarshalAs(UnmanagedType.VariantBool), In] [DispId(7)] set; }
    short DaysOfWeek { [DispId(25)] get; [param: MarshalAs(UnmanagedType.I2), In] [DispId(25)] set; }
    short WeeksOfMonth { [DispId(26)] get; [param: MarshalAs(UnmanagedType.I2), In] [DispId(26)] set; }
    short MonthsOfYear { [DispId(27)] get; [param: MarshalAs(UnmanagedType.I2), In] [DispId(27)] set; }
  }

  /// <summary>
  /// Interval is an ISO 8601 duration text, for example PT1H to repeat hourly or PT30M every half
  /// hour.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("7FB9ACF1-26BE-400E-85B5-294B9C75DFD6")]
  [TypeLibType(4096)]
  public interface IRepetitionPattern
  {
    string Interval { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(1)] set; }
  }

  /// <summary>
  /// Setting DisallowStartIfOnBatteries to false lets a scheduled run begin while the machine is on
  /// battery power.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("8FD4711D-2D02-4C8C-87E3-EFF699DE127E")]
  [TypeLibType(4096)]
  public interface ITaskSettings
  {
    bool DisallowStartIfOnBatteries { [DispId(8)] get; [param: MarshalAs(UnmanagedType.VariantBool), In] [DispId(8)] set; }
  }

  /// <summary>
  /// Path names the program to launch, and Arguments is handed to it as one command-line string.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("4C3D624D-FD6B-49A3-B9B7-09CB3CD3F047")]
  [TypeLibType(4096)]
  public interface IExecAction : IAction
  {
    string Id { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(1)] set; }
    string Path { [return: MarshalAs(UnmanagedType.BStr)] [DispId(10)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(10)] set; }
    string Arguments { [return: MarshalAs(UnmanagedType.BStr)] [DispId(11)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(11)] set; }
  }

  /// <summary>
  /// Entry point to the scheduler; Connect has to succeed before GetFolder or NewTask can be used.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85")]
  [TypeLibType(4096)]
  [DefaultMember("TargetServer")]
  public interface ITaskService
  {
    /// <summary>
    /// Path is a scheduler folder path, where a single backslash is the root folder.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(1)]
    ITaskFolder GetFolder([MarshalAs(UnmanagedType.BStr), In] string Path);

    /// <summary>
    /// Returns a fresh definition that is not stored anywhere until it is passed to
    /// RegisterTaskDefinition.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(3)]
    ITaskDefinition NewTask([In] uint flags);

    /// <summary>
    /// Each argument is optional and marshals as a VARIANT; leaving them all out connects to the
    /// local machine as the current user.
    /// </summary>
    [DispId(4)]
    void Connect([MarshalAs(UnmanagedType.Struct), In, Optional] object serverName, [MarshalAs(UnmanagedType.Struct), In, Optional] object user, [MarshalAs(UnmanagedType.Struct), In, Optional] object domain, [MarshalAs(UnmanagedType.Struct), In, Optional] object password);
  }

  /// <summary>
  /// Base of the typed triggers. Type reports which kind a trigger is, so callers can choose the
  /// right interface to cast to.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("09941815-EA89-4B5B-89E0-2A773801FAC3")]
  [TypeLibType(4096)]
  public interface ITrigger
  {
    _TASK_TRIGGER_TYPE2 Type { [DispId(1)] get; }
    string Id { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }
    IRepetitionPattern Repetition { [return: MarshalAs(UnmanagedType.Interface)] [DispId(3)] get; [param: MarshalAs(UnmanagedType.Interface), In] [DispId(3)] set; }
    string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] [DispId(5)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(5)] set; }
  }

  /// <summary>
  /// Create appends a trigger of the requested type to the definition and returns it as ITrigger;
  /// enumerating the collection yields the existing triggers.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("85DF5081-1B24-4F32-878A-D9D14DF4CB77")]
  [TypeLibType(4096)]
  [DefaultMember("Item")]
  public interface ITriggerCollection : IEnumerable
  {
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(2)]
    ITrigger Create([MarshalAs(UnmanagedType.I4), In] _TASK_TRIGGER_TYPE2 Type);
  }

  /// <summary>
  /// A folder in the scheduler's task tree, used to list subfolders and tasks, create subfolders,
  /// and register or delete tasks.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC")]
  [DefaultMember("Path")]
  [TypeLibType(4096)]
  public interface ITaskFolder
  {
    [DispId(1)]
    string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(4)]
    ITaskFolderCollection GetFolders([MarshalAs(UnmanagedType.I4), In] int flags);

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(5)]
    ITaskFolder CreateFolder([MarshalAs(UnmanagedType.BStr), In] string subFolderName, [MarshalAs(UnmanagedType.Struct), Optional, In] object sddl);

    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(8)]
    IRegisteredTaskCollection GetTasks([MarshalAs(UnmanagedType.I4), In] int flags);

    /// <summary>
    /// Name is the task's name relative to this folder.
    /// </summary>
    [DispId(9)]
    void DeleteTask([MarshalAs(UnmanagedType.BStr), In] string Name, [MarshalAs(UnmanagedType.I4), In] int flags);

    /// <summary>
    /// Stores pDefinition under Path. flags selects create or update behaviour, and UserId and
    /// password together with LogonType choose the account the task runs under. The optional sddl
    /// is a security descriptor string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(11)]
    IRegisteredTask RegisterTaskDefinition([MarshalAs(UnmanagedType.BStr), In] string Path, [MarshalAs(UnmanagedType.Interface), In] ITaskDefinition pDefinition, [MarshalAs(UnmanagedType.I4), In] int flags, [MarshalAs(UnmanagedType.Struct), In] object UserId, [MarshalAs(UnmanagedType.Struct), In] object password, [MarshalAs(UnmanagedType.I4), In] _TASK_LOGON_TYPE LogonType, [MarshalAs(UnmanagedType.Struct), In, Optional] object sddl);
  }

  /// <summary>
  /// A stored task. Setting Enabled changes the task in the scheduler, while LastRunTime and
  /// NextRunTime are read-only.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E")]
  [TypeLibType(4096)]
  [DefaultMember("Path")]
  public interface IRegisteredTask
  {
    [DispId(1)]
    string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
    bool Enabled { [DispId(3)] get; [param: MarshalAs(UnmanagedType.VariantBool), In] [DispId(3)] set; }
    DateTime LastRunTime { [DispId(8)] get; }
    DateTime NextRunTime { [DispId(12)] get; }
    ITaskDefinition Definition { [return: MarshalAs(UnmanagedType.Interface)] [DispId(13)] get; }
  }

  /// <summary>
  /// DaysOfWeek is a bit mask with Sunday as bit 1, so Monday plus Friday is 2|32 = 34.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("5038FC98-82FF-436D-8728-A512A57C9DC1")]
  [TypeLibType(4096)]
  public interface IWeeklyTrigger : ITrigger
  {
    string Id { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }
    string StartBoundary { [return: MarshalAs(UnmanagedType.BStr)] [DispId(5)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(5)] set; }
    bool Enabled { [DispId(7)] get; [param: MarshalAs(UnmanagedType.VariantBool), In] [DispId(7)] set; }
    short DaysOfWeek { [DispId(25)] get; [param: MarshalAs(UnmanagedType.I2), In] [DispId(25)] set; }
  }

  /// <summary>
  /// Description and Author are shown with the task but do not affect when or how it runs.
  /// </summary>
  [ComImport]
  [TypeIdentifier]
  [Guid("416D8B73-CB41-4EA1-805C-9BE9A5AC4A74")]
  [TypeLibType(4096)]
  public interface IRegistrationInfo
  {
    string Description { [return: MarshalAs(UnmanagedType.BStr)] [DispId(1)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(1)] set; }
    string Author { [return: MarshalAs(UnmanagedType.BStr)] [DispId(2)] get; [param: MarshalAs(UnmanagedType.BStr), In] [DispId(2)] set; }
  }

  /// <summary>
  /// These values are defined by the scheduler and must not be renumbered; TASK_ACTION_EXEC pairs
  /// with IExecAction.
  /// </summary>
  [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_ACTION_TYPE")]
  public enum _TASK_ACTION_TYPE
  {
    TASK_ACTION_EXEC = 0,
    TASK_ACTION_COM_HANDLER = 5,
    TASK_ACTION_SEND_EMAIL = 6,
    TASK_ACTION_SHOW_MESSAGE = 7
  }

  /// <summary>
  /// Passed to RegisterTaskDefinition. TASK_LOGON_INTERACTIVE_TOKEN runs the task only while the
  /// user is logged on, and TASK_LOGON_PASSWORD needs the password argument.
  /// </summary>
  [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_LOGON_TYPE")]
  public enum _TASK_LOGON_TYPE
  {
    TASK_LOGON_NONE = 0,
    TASK_LOGON_PASSWORD = 1,
    TASK_LOGON_S4U = 2,
    TASK_LOGON_INTERACTIVE_TOKEN = 3,
    TASK_LOGON_GROUP = 4,
    TASK_LOGON_SERVICE_ACCOUNT = 5,
    TASK_LOGON_INTERACTIVE_TOKEN_OR_PASSWORD = 6
  }

  /// <summary>
  /// Handed to ITriggerCollection.Create and reported by ITrigger.Type. DAILY, WEEKLY and
  /// MONTHLYDOW pair with IDailyTrigger, IWeeklyTrigger and IMonthlyDOWTrigger.
  /// </summary>
  [TypeIdentifier("e34cb9f1-c7f7-424c-be29-027dcc09363a", "TaskScheduler._TASK_TRIGGER_TYPE2")]
  public enum _TASK_TRIGGER_TYPE2
  {
    TASK_TRIGGER_EVENT = 0,
    TASK_TRIGGER_TIME = 1,
    TASK_TRIGGER_DAILY = 2,
    TASK_TRIGGER_WEEKLY = 3,
    TASK_TRIGGER_MONTHLY = 4,
    TASK_TRIGGER_MONTHLYDOW = 5,
    TASK_TRIGGER_IDLE = 6,
    TASK_TRIGGER_REGISTRATION = 7,
    TASK_TRIGGER_BOOT = 8,
    TASK_TRIGGER_LOGON = 9,
    TASK_TRIGGER_SESSION_STATE_CHANGE = 11
  }
}

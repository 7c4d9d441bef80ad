/*
 * Creates, reads, enables and removes the scheduled job that runs BackupTask.exe, found beside
 * this assembly, for one source and destination pair, keeping one job per pair under the name
 * TaskName builds. Each operation has a public entry point that checks IsXP and hands off to a
 * _1_0 variant, which drives the older COM work-item interfaces, or to a _2_0 variant, which uses
 * the TaskScheduler interop library and keeps its tasks in a two-level folder under the root. The
 * 1.0 variants create or open a work item, change it and then must save it through IPersistFile
 * before the change takes effect. The 2.0 variants build a task definition and register it under
 * the LocalSystem account. Both families pass the same quoted source and destination arguments,
 * and GetSchedule turns the stored trigger back into the interval, time, day-mask and week values
 * that the Schedule methods take, falling back to fixed defaults when the job or its trigger is
 * not found.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;
using MIVIRIO;
using System.Security.Principal;
using TaskScheduler;

namespace WDBackupLibrary.Scheduler
{
    public class BackupScheduler
    {
        /// <summary>
        /// Bits within an ITask flag word. EnableTask_1_0 sets or clears the disabled bit while
        /// keeping the others, and the daily, weekly and monthly 1.0 variants store only the
        /// battery bit when they create a work item.
        /// </summary>
        private const uint TASK_FLAG_DISABLED = 0x0004;
        private const uint TASK_FLAG_DONT_START_IF_ON_BATTERIES = 0x0040;

        /// <summary>
        /// Managed copy of the structure GetVersionEx fills. The field order must stay as declared,
        /// since the marshaller copies struct fields in sequence and the call reads the size from
        /// the first field.
        /// </summary>
        private struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// Marshalled as an inline fixed buffer of 128 characters rather than a pointer, so
            /// Marshal.SizeOf includes it in the size passed to the call.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        /// <summary>
        /// Declared with ref so the runtime copies the structure in and back out, letting IsXP read
        /// the version fields after the call.
        /// </summary>
        [DllImport("kernel32.Dll", EntryPoint = "GetVersionEx")]
        private static extern short GetVersionEx(ref OSVERSIONINFO o);

        /// <summary>
        /// Chooses the API family in every public dispatcher. It is true when the major version is
        /// below 6, which sends calls to the _1_0 variants, and false on later versions or on
        /// non-NT platforms. It is evaluated on every access, so each dispatch makes a fresh system
        /// call.
        /// </summary>
        private static bool IsXP
        {
            get
            {
                // GetVersionEx is a Windows call; any other system is not XP.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;
                OSVERSIONINFO o = new OSVERSIONINFO();
                // The size field has to hold the marshalled struct size before the call, because
                // the function uses it to tell which structure layout it was given.
                o.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFO));
                GetVersionEx(ref o);
                // Example: a system reporting major version 5 gives true and the 1.0 path, while
                // major version 6 or above gives false and the 2.0 path.
                return o.dwMajorVersion < 6;
            }
        }

        /// <summary>
        /// Full path of BackupTask.exe in the directory of the executing assembly. Both APIs store
        /// this path as the program to start.
        /// </summary>
        private static string BackupTask
        {
            get
            {
                System.IO.FileInfo file = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location);
                System.Text.StringBuilder path = new System.Text.StringBuilder(file.DirectoryName);
                // A root directory name already ends with a separator, so one is added only when
                // it is missing. Example: an assembly in C:\App gives C:\App\BackupTask.exe, and
                // one directly in C:\ gives C:\BackupTask.exe without a doubled separator.
                if (!file.DirectoryName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    path.Append(System.IO.Path.DirectorySeparatorChar);
                path.Append("BackupTask.exe");
                return path.ToString();
            }
        }


        /// <summary>
        /// These GUIDs are static fields rather than readonly ones because the COM calls take them
        /// by ref, and C# only lets a writable variable be passed by ref outside a static
        /// constructor.
        /// </summary>
        private static Guid CLSID_ITask = new Guid("148BD520-A2AB-11CE-B11F-00AA00530503");

        private static Guid IID_ITask = new Guid("148BD524-A2AB-11CE-B11F-00AA00530503");
        private static Guid CLSID_TaskScheduler = new Guid("148BD52A-A2AB-11CE-B11F-00AA00530503");
        /// <summary>
        /// Interface id used with Marshal.QueryInterface to reach the save interface of a 1.0 work
        /// item before it is written back.
        /// </summary>
        private static Guid IID_IPersistFile = new Guid("0000010b-0000-0000-C000-000000000046");

        /// <summary>
        /// Creates the 1.0 scheduler COM object. GetTypeFromCLSID is told to throw if the class is
        /// not registered, and the as-cast yields null if the created object does not expose
        /// ITaskScheduler.
        /// </summary>
        private static ITaskScheduler CreateTaskScheduler()
        {

            Type t = Type.GetTypeFromCLSID(CLSID_TaskScheduler, true);
            return Activator.CreateInstance(t) as ITaskScheduler;
        }

        /// <summary>
        /// Turns an HRESULT into an exception. Any nonzero value, including a positive success
        /// code, is treated as a failure here.
        /// </summary>
        private static void TestHR(int hr)
        {
            if (hr != 0)
            {
                throw Marshal.GetExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Fixed id stamped on every 2.0 trigger this class creates. GetSchedule_2_0 finds the
        /// trigger by this id, so a task whose trigger has another id is reported with
        /// GetSchedule's defaults.
        /// </summary>
        private static string TriggerGuid
        {
            get
            {
                return "6D1AA45F-476C-4BDD-9D61-E7B3C6FCFAA4";
            }
        }

        /// <summary>
        /// Fixed id stamped on the exec action of every 2.0 task. Nothing in this class reads it
        /// back.
        /// </summary>
        private static string ActionGuid
        {
            get
            {
                return "97212918-35D1-411B-86F4-26DF6F63D0A2";
            }
        }

        /// <summary>
        /// Builds the hourly job through the 1.0 API. The work item runs BackupTask.exe with the
        /// quoted pair as its parameters, and its single daily trigger repeats every 60 minutes
        /// across the whole day.
        /// </summary>
        private static void ScheduleHourly_1_0(string source, string destination)
        {
            int hr = 0;
            ITaskScheduler scheduler = CreateTaskScheduler();
            object o = null;
            string taskname = TaskName(source, destination);
            // Each path is quoted separately by Argument and the two are joined by one space, so
            // BackupTask.exe receives two arguments, source first.
            string parms = Argument(source) + " " + Argument(destination);
            // Any previous work item with this name is removed first so NewWorkItem does not
            // collide with it. The returned code is ignored and a FileNotFoundException is
            // swallowed, so a missing item does not stop creation.
            try { scheduler.Delete(taskname); }
            catch (System.IO.FileNotFoundException) { }
            // NewWorkItem only creates the item in memory. It reaches the scheduler when it is
            // saved through IPersistFile at the end of this method.
            hr = scheduler.NewWorkItem(taskname, ref CLSID_ITask, ref IID_ITask, out o);
            TestHR(hr);
            ITask task = o as ITask;
            // If the created object is not an ITask, nothing further happens and no item is saved.
            if (task != null)
            {
                hr = task.SetAccountInformation("", null);
                TestHR(hr);
                hr = task.SetApplicationName(BackupTask);
                TestHR(hr);
                hr = task.SetParameters(parms);
                TestHR(hr);
                // The creator and comment calls return codes that are not checked, so a failure
                // there does not stop the save.
                task.SetCreator("DALMEVIA SmartWare");
                task.SetComment(destination);

                ushort piNewTrigger = 0;
                object t = null;

                // CreateTrigger adds a trigger and returns its index and object. The index is not
                // used afterwards.
                hr = task.CreateTrigger(out piNewTrigger, out t);
                TestHR(hr);
                ITaskTrigger trigger = t as ITaskTrigger;

                // If the trigger object is not an ITaskTrigger, the trigger is left as created and
                // the item is still saved below.
                if (trigger != null)
                {
                    DateTime firstHour = DateTime.Now;
                    // Rounds the start up to the next whole hour. Example: at 10:37:25, Minute is
                    // 37 and nextHour is 23; adding 23 minutes gives 11:00:25, and removing the 25
                    // seconds gives 11:00:00. At 10:00:10, nextHour is 60, so the first run is
                    // 11:00:00 and never falls in the current hour.
                    int nextHour = 60 - (firstHour.Minute % 60);
                    DateTime nextHourAngDown = DateTime.Now.AddMinutes(nextHour).AddSeconds(-firstHour.Second);

                    TASK_TRIGGER trigInfo = TASK_TRIGGER.CreateInstance();
                    // A duration of 1440 minutes with a 60-minute interval makes the once-a-day
                    // trigger fire again every hour for the full 24 hours, which is how the 1.0
                    // API expresses an hourly job. GetSchedule_1_0 recognises it by the 60-minute
                    // interval.
                    trigInfo.MinutesDuration = 60 * 24;
                    trigInfo.MinutesInterval = 60;
                    // The begin date is today's date, and only the hour and minute of the rounded
                    // time are stored, so its seconds and milliseconds do not matter.
                    trigInfo.wBeginDay = (ushort)DateTime.Now.Day;
                    trigInfo.wBeginMonth = (ushort)DateTime.Now.Month;
                    trigInfo.wBeginYear = (ushort)DateTime.Now.Year;
                    trigInfo.wStartHour = (ushort)nextHourAngDown.Hour;
                    trigInfo.wStartMinute = (ushort)nextHourAngDown.Minute;
                    trigInfo.TriggerType = TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_DAILY;
                    trigInfo.Type.Daily.DaysInterval = 1;
                    hr = trigger.SetTrigger(ref trigInfo);
                    TestHR(hr);
                }

                // Changes to a 1.0 work item only persist once saved. The item is queried for
                // IPersistFile and saved with a null file name, which writes it to the file it is
                // already associated with.
                IntPtr pFile = IntPtr.Zero, pTask = IntPtr.Zero;
                pTask = Marshal.GetIUnknownForObject(task);
                Marshal.QueryInterface(pTask, ref IID_IPersistFile, out pFile);

                System.Runtime.InteropServices.ComTypes.IPersistFile file = Marshal.GetObjectForIUnknown(pFile) as System.Runtime.InteropServices.ComTypes.IPersistFile;
                file.Save(null, true);
            }

        }

        /// <summary>
        /// Builds the hourly job through the 2.0 API as one daily trigger whose repetition interval
        /// is an hour. Registration uses create-or-update, which replaces an existing task of the
        /// same name, so no delete comes first.
        /// </summary>
        private static void ScheduleHourly_2_0(string source, string destination)
        {
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            // Passing missing values for every argument connects to the local machine as the
            // current user.
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            // The company folder, named by SpecialFolderPath.CompanyName(), and its fixed product
            // subfolder are created on first use. GetFolders(0) lists direct children only, and
            // every 2.0 method walks this same path, so a task registered elsewhere is not seen.
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            // get a new task item
            var newTask = ts.NewTask(0);

            newTask.RegistrationInfo.Author = "DALMEVIA SmartWare";
            // The description records the pair as source->destination, while the 1.0 comment keeps
            // only the destination.
            newTask.RegistrationInfo.Description = source + "->" + destination;
            // Starting on batteries is allowed only for the hourly job; the daily, weekly and
            // monthly 2.0 variants set this to true.
            newTask.Settings.DisallowStartIfOnBatteries = false;
            var triggers = newTask.Triggers;

            TaskScheduler.IDailyTrigger trigger = triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY) as TaskScheduler.IDailyTrigger;
            trigger.Id = TriggerGuid;
            trigger.Enabled = true;
            DateTime firstHour = DateTime.Now;
            // Uses the same next-whole-hour rounding as the 1.0 variant. Here the rounded time is
            // written in the sortable format, such as today's date followed by T11:00:00, which
            // drops the milliseconds.
            int nextHour = 60 - (firstHour.Minute % 60);
            DateTime nextHourAngDown = DateTime.Now.AddMinutes(nextHour).AddSeconds(-firstHour.Second);
            trigger.StartBoundary = nextHourAngDown.ToString("s");
            // PT1H is the ISO 8601 duration of one hour. GetSchedule_2_0 compares this exact text
            // to report an interval of 60, and no repetition duration is set here.
            trigger.Repetition.Interval = "PT1H";

            var actions = newTask.Actions;

            TaskScheduler.IExecAction action = actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as TaskScheduler.IExecAction;
            // The action runs the same executable with the same quoted arguments as the 1.0 path.
            action.Path = BackupTask;
            action.Id = ActionGuid;
            action.Arguments = parms;

            // All securiy constants in Win32: http://msdn.microsoft.com/en-us/library/aa379649(VS.85).aspx
            // All securiy constants in .net: http://msdn.microsoft.com/en-us/library/system.security.principal.wellknownsidtype.aspx
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // Translating the well-known LocalSystem SID yields that account's name as this system
            // spells it. The name is passed as the user when registering, with the service-account
            // logon type and no password.
            NTAccount account = (NTAccount)si.Translate(typeof(NTAccount));

            // register the task
            productFolder.RegisterTaskDefinition(taskname, newTask, (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, account.Value, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, Type.Missing);
        }

        /// <summary>
        /// Public entry for an hourly job. Both variants name the task with TaskName, so scheduling
        /// the same pair again replaces its job, whatever kind of schedule it had before.
        /// </summary>
        public static void ScheduleHourly(string source, string destination)
        {
            if (IsXP)
                ScheduleHourly_1_0(source, destination);
            else
                ScheduleHourly_2_0(source, destination);
        }

        /// <summary>
        /// Daily job in the 1.0 API. It runs once at the hour and minute of at, every recurs days,
        /// starting today, with the battery flag set.
        /// </summary>
        private static void ScheduleDaily_1_0(string source, string destination, DateTime at, int recurs)
        {
            int hr = 0;
            ITaskScheduler scheduler = CreateTaskScheduler();
            object o = null;
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);
            try { scheduler.Delete(taskname); }
            catch (System.IO.FileNotFoundException) { }
            hr = scheduler.NewWorkItem(taskname, ref CLSID_ITask, ref IID_ITask, out o);
            TestHR(hr);
            ITask task = o as ITask;
            if (task != null)
            {
                hr = task.SetAccountInformation("", null);
                TestHR(hr);
                hr = task.SetApplicationName(BackupTask);
                TestHR(hr);
                hr = task.SetParameters(parms);
                TestHR(hr);
                // SetFlags replaces the whole flag word, so the new item carries only the
                // do-not-start-on-batteries bit.
                hr = task.SetFlags(TASK_FLAG_DONT_START_IF_ON_BATTERIES);
                TestHR(hr);
                task.SetCreator("DALMEVIA SmartWare");
                task.SetComment(destination);

                ushort piNewTrigger = 0;
                object t = null;

                hr = task.CreateTrigger(out piNewTrigger, out t);
                TestHR(hr);
                ITaskTrigger trigger = t as ITaskTrigger;

                if (trigger != null)
                {
                    TASK_TRIGGER trigInfo = TASK_TRIGGER.CreateInstance();
                    trigInfo.wBeginDay = (ushort)DateTime.Now.Day;
                    trigInfo.wBeginMonth = (ushort)DateTime.Now.Month;
                    trigInfo.wBeginYear = (ushort)DateTime.Now.Year;
                    // Only the hour and minute of at are used; its date part is ignored and the
                    // trigger begins today.
                    trigInfo.wStartHour = (ushort)at.Hour;
                    trigInfo.wStartMinute = (ushort)at.Minute;
                    // Example: recurs 1 runs every day and recurs 2 every other day at the stored
                    // time.
                    trigInfo.Type.Daily.DaysInterval = (ushort)recurs;

                    // TriggerType selects which member of the Type union the scheduler reads, so
                    // it has to match the Daily member filled in above. The order of these
                    // assignments does not matter.
                    trigInfo.TriggerType = TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_DAILY;
                    hr = trigger.SetTrigger(ref trigInfo);
                    TestHR(hr);
                }

                IntPtr pFile = IntPtr.Zero, pTask = IntPtr.Zero;
                pTask = Marshal.GetIUnknownForObject(task);
                Marshal.QueryInterface(pTask, ref IID_IPersistFile, out pFile);

                System.Runtime.InteropServices.ComTypes.IPersistFile file = Marshal.GetObjectForIUnknown(pFile) as System.Runtime.InteropServices.ComTypes.IPersistFile;
                file.Save(null, true);
            }

        }

        /// <summary>
        /// Daily job in the 2.0 API. It uses one daily trigger starting today at the hour and
        /// minute of at, repeating every recurs days, and it is not started on batteries.
        /// </summary>
        private static void ScheduleDaily_2_0(string source, string destination, DateTime at, int recurs)
        {
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            // get a new task item
            var newTask = ts.NewTask(0);

            newTask.RegistrationInfo.Author = "DALMEVIA SmartWare";
            newTask.RegistrationInfo.Description = source + "->" + destination;
            newTask.Settings.DisallowStartIfOnBatteries = true;
            var triggers = newTask.Triggers;

            TaskScheduler.IDailyTrigger trigger = triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY) as TaskScheduler.IDailyTrigger;
            trigger.Id = TriggerGuid;
            trigger.Enabled = true;
            // Builds the start from today's date with the hour and minute of at and zero seconds.
            // Example: 02:30 gives today's date followed by T02:30:00, even when that moment has
            // already passed today.
            trigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, at.Hour, at.Minute, 0).ToString("s");
            // DaysInterval takes a short, so recurs is narrowed. GetSchedule does not read this
            // value back.
            trigger.DaysInterval = (short)recurs;

            var actions = newTask.Actions;

            TaskScheduler.IExecAction action = actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as TaskScheduler.IExecAction;
            action.Path = BackupTask;
            action.Id = ActionGuid;
            action.Arguments = parms;

            // All securiy constants in Win32: http://msdn.microsoft.com/en-us/library/aa379649(VS.85).aspx
            // All securiy constants in .net: http://msdn.microsoft.com/en-us/library/system.security.principal.wellknownsidtype.aspx
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            NTAccount account = (NTAccount)si.Translate(typeof(NTAccount));

            // register the task
            productFolder.RegisterTaskDefinition(taskname, newTask, (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, account.Value, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, Type.Missing);
        }

        /// <summary>
        /// Public entry for a daily or every-N-days job, where recurs is the gap in days between
        /// runs.
        /// </summary>
        public static void ScheduleDaily(string source, string destination, DateTime at, int recurs)
        {
            if (IsXP)
                ScheduleDaily_1_0(source, destination, at, recurs);
            else
                ScheduleDaily_2_0(source, destination, at, recurs);
        }

        /// <summary>
        /// Weekly job in the 1.0 API. It fires at the time in at on each day whose bit is set in
        /// days, every week.
        /// </summary>
        private static void ScheduleWeekly_1_0(string source, string destination, DateTime at, ushort days)
        {
            int hr = 0;
            ITaskScheduler scheduler = CreateTaskScheduler();
            object o = null;
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);
            try { scheduler.Delete(taskname); }
            catch (System.IO.FileNotFoundException) { }
            hr = scheduler.NewWorkItem(taskname, ref CLSID_ITask, ref IID_ITask, out o);
            TestHR(hr);
            ITask task = o as ITask;
            if (task != null)
            {
                hr = task.SetAccountInformation("", null);
                TestHR(hr);
                hr = task.SetApplicationName(BackupTask);
                TestHR(hr);
                hr = task.SetParameters(parms);
                TestHR(hr);
                hr = task.SetFlags(TASK_FLAG_DONT_START_IF_ON_BATTERIES);
                TestHR(hr);
                task.SetCreator("DALMEVIA SmartWare");
                task.SetComment(destination);

                ushort piNewTrigger = 0;
                object t = null;

                hr = task.CreateTrigger(out piNewTrigger, out t);
                TestHR(hr);
                ITaskTrigger trigger = t as ITaskTrigger;

                if (trigger != null)
                {

                    TASK_TRIGGER trigInfo = TASK_TRIGGER.CreateInstance();
                    trigInfo.wBeginDay = (ushort)DateTime.Now.Day;
                    trigInfo.wBeginMonth = (ushort)DateTime.Now.Month;
                    trigInfo.wBeginYear = (ushort)DateTime.Now.Year;
                    trigInfo.wStartHour = (ushort)at.Hour;
                    trigInfo.wStartMinute = (ushort)at.Minute;
                    // days is stored unchanged as the day-of-week bit mask, and GetSchedule_1_0
                    // returns the same value. The 2.0 variant passes the same mask to DaysOfWeek.
                    trigInfo.Type.Weekly.rgfDaysOfTheWeek = days;
                    // A week interval of 1 means every week; this method offers no other interval.
                    trigInfo.Type.Weekly.WeeksInterval = 1;

                    trigInfo.TriggerType = TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_WEEKLY;
                    hr = trigger.SetTrigger(ref trigInfo);
                    TestHR(hr);
                }

                IntPtr pFile = IntPtr.Zero, pTask = IntPtr.Zero;
                pTask = Marshal.GetIUnknownForObject(task);
                Marshal.QueryInterface(pTask, ref IID_IPersistFile, out pFile);

                System.Runtime.InteropServices.ComTypes.IPersistFile file = Marshal.GetObjectForIUnknown(pFile) as System.Runtime.InteropServices.ComTypes.IPersistFile;
                file.Save(null, true);
            }

        }

        /// <summary>
        /// Weekly job in the 2.0 API, with the same day mask and start-time rules as
        /// ScheduleDaily_2_0.
        /// </summary>
        private static void ScheduleWeekly_2_0(string source, string destination, DateTime at, ushort days)
        {
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            // get a new task item
            var newTask = ts.NewTask(0);

            newTask.RegistrationInfo.Author = "DALMEVIA SmartWare";
            newTask.RegistrationInfo.Description = source + "->" + destination;
            newTask.Settings.DisallowStartIfOnBatteries = true;
            var triggers = newTask.Triggers;

            TaskScheduler.IWeeklyTrigger trigger = triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY) as TaskScheduler.IWeeklyTrigger;
            trigger.Id = TriggerGuid;
            trigger.Enabled = true;
            trigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, at.Hour, at.Minute, 0).ToString("s");
            // The ushort mask is cast to short for the interop property, and GetSchedule_2_0 casts
            // it back to ushort.
            trigger.DaysOfWeek = (short)days;

            var actions = newTask.Actions;

            TaskScheduler.IExecAction action = actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as TaskScheduler.IExecAction;
            action.Path = BackupTask;
            action.Id = ActionGuid;
            action.Arguments = parms;

            // All securiy constants in Win32: http://msdn.microsoft.com/en-us/library/aa379649(VS.85).aspx
            // All securiy constants in .net: http://msdn.microsoft.com/en-us/library/system.security.principal.wellknownsidtype.aspx
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            NTAccount account = (NTAccount)si.Translate(typeof(NTAccount));

            // register the task
            productFolder.RegisterTaskDefinition(taskname, newTask, (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, account.Value, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, Type.Missing);
        }

        /// <summary>
        /// Public entry for a weekly job, where days is a day-of-week bit mask shared by both API
        /// families.
        /// </summary>
        public static void ScheduleWeekly(string source, string destination, DateTime at, ushort days)
        {
            if (IsXP)
                ScheduleWeekly_1_0(source, destination, at, days);
            else
                ScheduleWeekly_2_0(source, destination, at, days);
        }

        /// <summary>
        /// Monthly job in the 1.0 API. It fires in every month on the days in days, within the
        /// single week chosen by weeks.
        /// </summary>
        private static void ScheduleMonthly_1_0(string source, string destination, DateTime at, ushort days, ushort weeks)
        {
            int hr = 0;
            ITaskScheduler scheduler = CreateTaskScheduler();
            object o = null;
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);
            try { scheduler.Delete(taskname); }
            catch (System.IO.FileNotFoundException) { }
            hr = scheduler.NewWorkItem(taskname, ref CLSID_ITask, ref IID_ITask, out o);
            TestHR(hr);
            ITask task = o as ITask;
            if (task != null)
            {
                hr = task.SetAccountInformation("", null);
                TestHR(hr);
                hr = task.SetApplicationName(BackupTask);
                TestHR(hr);
                hr = task.SetParameters(parms);
                TestHR(hr);
                hr = task.SetFlags(TASK_FLAG_DONT_START_IF_ON_BATTERIES);
                TestHR(hr);
                task.SetCreator("DALMEVIA SmartWare");
                task.SetComment(destination);

                ushort piNewTrigger = 0;
                object t = null;

                // The caller passes the week as a one-bit flag, but the 1.0 trigger wants a week
                // index, so each flag becomes its bit position plus one. Example: 4 becomes 3 and
                // 16 becomes 5. Any other value, including 0 or a mask with several bits such as
                // 3, falls back to 1.
                switch (weeks)
                {
                    case 1: weeks = 1; break;
                    case 2: weeks = 2; break;
                    case 4: weeks = 3; break;
                    case 8: weeks = 4; break;
                    case 16: weeks = 5; break;
                    default: weeks = 1; break;
                }

                hr = task.CreateTrigger(out piNewTrigger, out t);
                TestHR(hr);
                ITaskTrigger trigger = t as ITaskTrigger;

                if (trigger != null)
                {

                    TASK_TRIGGER trigInfo = TASK_TRIGGER.CreateInstance();
                    trigInfo.wBeginDay = (ushort)DateTime.Now.Day;
                    trigInfo.wBeginMonth = (ushort)DateTime.Now.Month;
                    trigInfo.wBeginYear = (ushort)DateTime.Now.Year;
                    trigInfo.wStartHour = (ushort)at.Hour;
                    trigInfo.wStartMinute = (ushort)at.Minute;
                    trigInfo.Type.MonthlyDOW.rgfDaysOfTheWeek = days;
                    trigInfo.Type.MonthlyDOW.wWhichWeek = weeks;
                    // 4095 has its low twelve bits set, which selects every month of the year. The
                    // 2.0 variant stores the same value in MonthsOfYear.
                    trigInfo.Type.MonthlyDOW.rgfMonths = 4095;

                    // MONTHLYDOW is the day-of-week-in-month trigger, which reads the MonthlyDOW
                    // member filled in above.
                    trigInfo.TriggerType = TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_MONTHLYDOW;
                    hr = trigger.SetTrigger(ref trigInfo);
                    TestHR(hr);
                }

                IntPtr pFile = IntPtr.Zero, pTask = IntPtr.Zero;
                pTask = Marshal.GetIUnknownForObject(task);
                Marshal.QueryInterface(pTask, ref IID_IPersistFile, out pFile);

                System.Runtime.InteropServices.ComTypes.IPersistFile file = Marshal.GetObjectForIUnknown(pFile) as System.Runtime.InteropServices.ComTypes.IPersistFile;
                file.Save(null, true);
            }

        }

        /// <summary>
        /// Monthly job in the 2.0 API. Unlike the 1.0 variant, weeks is stored unchanged as the
        /// weeks-of-month mask, so several weeks can be combined.
        /// </summary>
        private static void ScheduleMonthly_2_0(string source, string destination, DateTime at, ushort days, ushort weeks)
        {
            string taskname = TaskName(source, destination);
            string parms = Argument(source) + " " + Argument(destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            // get a new task item
            var newTask = ts.NewTask(0);

            newTask.RegistrationInfo.Author = "DALMEVIA SmartWare";
            newTask.RegistrationInfo.Description = source + "->" + destination;
            newTask.Settings.DisallowStartIfOnBatteries = true;
            var triggers = newTask.Triggers;

            TaskScheduler.IMonthlyDOWTrigger trigger = triggers.Create(TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_MONTHLYDOW) as TaskScheduler.IMonthlyDOWTrigger;
            trigger.Id = TriggerGuid;
            trigger.Enabled = true;
            trigger.StartBoundary = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, at.Hour, at.Minute, 0).ToString("s");
            trigger.DaysOfWeek = (short)days;
            // Example: weeks 4 is stored as 4 and GetSchedule_2_0 returns 4, the same value the
            // 1.0 round trip gives for a one-bit flag.
            trigger.WeeksOfMonth = (short)weeks;
            trigger.MonthsOfYear = 4095;

            var actions = newTask.Actions;

            TaskScheduler.IExecAction action = actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC) as TaskScheduler.IExecAction;
            action.Path = BackupTask;
            action.Id = ActionGuid;
            action.Arguments = parms;

            // All securiy constants in Win32: http://msdn.microsoft.com/en-us/library/aa379649(VS.85).aspx
            // All securiy constants in .net: http://msdn.microsoft.com/en-us/library/system.security.principal.wellknownsidtype.aspx
            SecurityIdentifier si = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            NTAccount account = (NTAccount)si.Translate(typeof(NTAccount));

            // register the task
            productFolder.RegisterTaskDefinition(taskname, newTask, (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE, account.Value, null, _TASK_LOGON_TYPE.TASK_LOGON_SERVICE_ACCOUNT, Type.Missing);
        }

        /// <summary>
        /// Public entry for a monthly job. weeks is a one-bit flag per week, and on the 1.0 path
        /// only a single such bit is honoured.
        /// </summary>
        public static void ScheduleMonthly(string source, string destination, DateTime at, ushort days, ushort weeks)
        {
            if (IsXP)
                ScheduleMonthly_1_0(source, destination, at, days, weeks);
            else
                ScheduleMonthly_2_0(source, destination, at, days, weeks);
        }
        /// <summary>
        /// Reads the first trigger of the 1.0 work item back into the Schedule methods' parameters.
        /// Every out value starts at 0, so values that a trigger kind does not use stay 0.
        /// </summary>
        private static void GetSchedule_1_0(string source, string destination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks)
        {

            interval = 0;
            hour = 0;
            minute = 0;
            days = 0;
            weeks = 0;
            string taskname = TaskName(source, destination);
            int hr = 0;
            object p;
            ITaskScheduler scheduler = CreateTaskScheduler();
            // Activate fails with an HRESULT when no work item has this name, and that is raised
            // as InvalidOperationException so GetSchedule returns its defaults.
            hr = scheduler.Activate(taskname, ref IID_ITask, out p);
            if (hr != 0) throw new InvalidOperationException(null, Marshal.GetExceptionForHR(hr));
            ITask task = p as ITask;
            if (task != null)
            {
                object o = null;
                // Only trigger 0 is read, which is the single trigger the Schedule methods create.
                hr = task.GetTrigger(0, out o);
                if (hr != 0) throw new InvalidOperationException(null, Marshal.GetExceptionForHR(hr));
                ITaskTrigger trigger = o as ITaskTrigger;
                if (trigger != null)
                {
                    TASK_TRIGGER trigInfo = TASK_TRIGGER.CreateInstance();
                    hr = trigger.GetTrigger(ref trigInfo);
                    // A failure here is raised through TestHR rather than wrapped in
                    // InvalidOperationException.
                    TestHR(hr);
                    if (trigInfo.TriggerType == TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_DAILY)
                    {
                        // A daily trigger with a 60-minute interval is what ScheduleHourly_1_0
                        // writes, so it is reported as interval 60. A plain daily trigger leaves
                        // interval, days and weeks at 0.
                        if (trigInfo.MinutesInterval == 60)
                            interval = 60;
                    }
                    else if (trigInfo.TriggerType == TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_WEEKLY)
                    {
                        // Weekly: only the day mask is returned, and weeks stays 0.
                        days = trigInfo.Type.Weekly.rgfDaysOfTheWeek;
                    }
                    else if (trigInfo.TriggerType == TASK_TRIGGER_TYPE.TASK_TIME_TRIGGER_MONTHLYDOW)
                    {
                        // Example for the conversion below: a stored index of 3 gives 1 << 2,
                        // which is 4.
                        days = trigInfo.Type.MonthlyDOW.rgfDaysOfTheWeek;
                        // Converts the stored 1.0 week index (1 to 5) back to the one-bit week
                        // flag the caller originally passed.
                        weeks = (ushort)(1 << (trigInfo.Type.MonthlyDOW.wWhichWeek - 1));
                    }
                    // The start time is read for every trigger kind, including hourly, where it is
                    // the rounded first hour.
                    hour = trigInfo.wStartHour;
                    minute = trigInfo.wStartMinute;
                }
            }
        }

        /// <summary>
        /// 2.0 counterpart of GetSchedule_1_0. It reads the task's trigger carrying the fixed
        /// TriggerGuid id and decodes its type the same way.
        /// </summary>
        private static void GetSchedule_2_0(string source, string destination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks)
        {

            interval = 0;
            hour = 0;
            minute = 0;
            days = 0;
            weeks = 0;
            string name = TaskName(source, destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            // Reading a schedule still creates these folders when they are missing.
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            var tasks = productFolder.GetTasks(0);

            // First throws InvalidOperationException when no task has this name, and GetSchedule
            // turns that into its defaults.
            var task = tasks.Cast<TaskScheduler.IRegisteredTask>().First(f => f.Name == name);

            if (task != null)
            {

                var triggers = task.Definition.Triggers;

                // The trigger is picked by TriggerGuid, not by position. A task without a trigger
                // of that id also ends in InvalidOperationException and the defaults.
                var trigger = triggers.Cast<TaskScheduler.ITrigger>().First(f => f.Id == TriggerGuid);
                if (trigger.Type == TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY)
                {
                    // Only the exact text PT1H counts as hourly; any other repetition leaves
                    // interval at 0.
                    if (string.Compare("PT1H", trigger.Repetition.Interval) == 0)
                        interval = 60;
                }
                else if (trigger.Type == TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY)
                {
                    var weeklyTrigger = trigger as TaskScheduler.IWeeklyTrigger;
                    days = (ushort)weeklyTrigger.DaysOfWeek;
                }
                else if (trigger.Type == TaskScheduler._TASK_TRIGGER_TYPE2.TASK_TRIGGER_MONTHLYDOW)
                {
                    var monthlyTrigger = trigger as TaskScheduler.IMonthlyDOWTrigger;
                    days = (ushort)monthlyTrigger.DaysOfWeek;
                    // WeeksOfMonth is returned as stored, so a multi-week mask written by
                    // ScheduleMonthly_2_0 comes back intact.
                    weeks = (ushort)monthlyTrigger.WeeksOfMonth;
                }

                // StartBoundary holds the sortable text written by the Schedule methods, such as
                // today's date followed by T02:30:00, and only its hour and minute are returned.
                var startTime = DateTime.Parse(trigger.StartBoundary);

                hour = (ushort)startTime.Hour;
                minute = (ushort)startTime.Minute;
            }
        }

        /// <summary>
        /// Public read of a pair's schedule. When the job or its trigger is not found, either
        /// variant throws InvalidOperationException, which is caught here so fixed defaults are
        /// returned instead.
        /// </summary>
        public static void GetSchedule(string source, string destination, out ushort interval, out ushort hour, out ushort minute, out ushort days, out ushort weeks)
        {
            try
            {
                if (IsXP)
                    GetSchedule_1_0(source, destination, out interval, out hour, out minute, out days, out weeks);
                else
                    GetSchedule_2_0(source, destination, out interval, out hour, out minute, out days, out weeks);
            }
            catch (InvalidOperationException)
            {
                //this is thrown when GetTrigger is called but there isn't a trigger.
                //return default values
                interval = 0;
                // Defaults: no hourly interval, 12:00, and days 0x7F, the seven low bits set, one
                // per weekday in the mask. weeks 0 selects no week.
                hour = 12;
                minute = 0;
                days = 0x7F;
                weeks = 0;
            }
        }

        /// <summary>
        /// Deletes the 1.0 work item by name, and any nonzero result is raised through TestHR.
        /// </summary>
        private static void DeleteSchedule_1_0(string source, string destination)
        {
            int hr = 0;
            ITaskScheduler scheduler = CreateTaskScheduler();
            string taskname = TaskName(source, destination);
            string parms = source + " " + destination;
            hr = scheduler.Delete(taskname);
            TestHR(hr);
        }

        /// <summary>
        /// 2.0 delete: walks to the product folder, creating it if it is absent, and removes the
        /// named task there.
        /// </summary>
        private static void DeleteSchedule_2_0(string source, string destination)
        {
            string name = TaskName(source, destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            productFolder.DeleteTask(name, 0);
        }

        public static void DeleteSchedule(string source, string destination)
        {
            if (IsXP)
                DeleteSchedule_1_0(source, destination);
            else
                DeleteSchedule_2_0(source, destination);
        }

        /// <summary>
        /// Next run time from the 1.0 work item. The SYSTEMTIME fields are copied into a DateTime
        /// with no kind set and no milliseconds.
        /// </summary>
        private static DateTime GetNextRunTime_1_0(string source, string destination)
        {
            string taskname = TaskName(source, destination);
            int hr = 0;
            object p;
            ITaskScheduler scheduler = CreateTaskScheduler();
            hr = scheduler.Activate(taskname, ref IID_ITask, out p);
            TestHR(hr);
            ITask task = p as ITask;
            SYSTEMTIME o = new SYSTEMTIME();
            hr = task.GetNextRunTime(ref o);
            TestHR(hr);
            return new DateTime(o.Year, o.Month, o.Day, o.Hour, o.Minute, o.Second);
        }

        /// <summary>
        /// Next run time as reported by the registered 2.0 task. First throws
        /// InvalidOperationException when the task is absent, and nothing here catches it.
        /// </summary>
        private static DateTime GetNextRunTime_2_0(string source, string destination)
        {
            string name = TaskName(source, destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            var tasks = productFolder.GetTasks(0);

            var task = tasks.Cast<TaskScheduler.IRegisteredTask>().First(f => f.Name == name);

            return task.NextRunTime;
        }

        public static DateTime GetNextRunTime(string source, string destination)
        {
            if (IsXP)
                return GetNextRunTime_1_0(source, destination);
            else
                return GetNextRunTime_2_0(source, destination);
        }

        /// <summary>
        /// Last run time from the 1.0 work item, with a fixed fallback when the returned fields do
        /// not form a valid date.
        /// </summary>
        private static DateTime GetMostRecentRunTime_1_0(string source, string destination)
        {
            string taskname = TaskName(source, destination);
            int hr = 0;
            object p;
            ITaskScheduler scheduler = CreateTaskScheduler();
            hr = scheduler.Activate(taskname, ref IID_ITask, out p);
            TestHR(hr);
            ITask task = p as ITask;
            SYSTEMTIME o;
            hr = task.GetMostRecentRunTime(out o);
            // Marshal.ThrowExceptionForHR throws only for failure codes, so unlike TestHR it lets
            // a nonzero success code reach the conversion below.
            Marshal.ThrowExceptionForHR(hr);
            // When the fields do not form a valid date, the DateTime constructor throws and the
            // catch returns the fixed sentinel value, which callers can compare against.
            try
            {
                return new DateTime(o.Year, o.Month, o.Day, o.Hour, o.Minute, o.Second);
            }
            catch
            {
                return new DateTime(1899, 12, 30, 12, 0, 0); //not a valid date - Task has never run
            }
        }

        /// <summary>
        /// 2.0 last run time, read straight from the registered task's LastRunTime. There is no
        /// sentinel handling here, so a task that has never run returns whatever value the library
        /// reports.
        /// </summary>
        private static DateTime GetMostRecentRunTime_2_0(string source, string destination)
        {
            string name = TaskName(source, destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            var tasks = productFolder.GetTasks(0);

            var task = tasks.Cast<TaskScheduler.IRegisteredTask>().First(f => f.Name == name);

            return task.LastRunTime;
        }

        public static DateTime GetMostRecentRunTime(string source, string destination)
        {
            if (IsXP)
                return GetMostRecentRunTime_1_0(source, destination);
            else
                return GetMostRecentRunTime_2_0(source, destination);
        }

        /// <summary>
        /// Enables or disables the 1.0 work item by changing only the disabled bit in its current
        /// flags, then saves the item so the change persists. Example: flags 0x44 with enabled true
        /// become 0x40, keeping the battery bit, and flags 0x40 with enabled false become 0x44.
        /// </summary>
        public static void EnableTask_1_0(string source, string destination, bool enabled)
        {
            string taskname = TaskName(source, destination);
            int hr = 0;
            object p;
            ITaskScheduler scheduler = CreateTaskScheduler();
            hr = scheduler.Activate(taskname, ref IID_ITask, out p);
            TestHR(hr);
            ITask task = p as ITask;
            uint flags = 0;
            hr = task.GetFlags(out flags);
            TestHR(hr);
            if (enabled)
                flags &= ~TASK_FLAG_DISABLED;
            else
                flags |= TASK_FLAG_DISABLED;
            hr = task.SetFlags(flags);
            TestHR(hr);
            // As in the Schedule methods, the change only persists after the IPersistFile save.
            IntPtr pFile = IntPtr.Zero, pTask = IntPtr.Zero;
            pTask = Marshal.GetIUnknownForObject(task);
            Marshal.QueryInterface(pTask, ref IID_IPersistFile, out pFile);

            System.Runtime.InteropServices.ComTypes.IPersistFile file = Marshal.GetObjectForIUnknown(pFile) as System.Runtime.InteropServices.ComTypes.IPersistFile;
            file.Save(null, true);
        }

        /// <summary>
        /// 2.0 version: setting Enabled on the registered task changes it in place, without
        /// registering the definition again.
        /// </summary>
        public static void EnableTask_2_0(string source, string destination, bool enabled)
        {
            string name = TaskName(source, destination);

            TaskScheduler.TaskScheduler ts = new TaskScheduler.TaskScheduler();
            ts.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);

            // get the root folder
            var rootFolder = ts.GetFolder(@"\");

            // the DALMEVIA subfolder will hold our task
            var companyFolder = rootFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == SpecialFolderPath.CompanyName());
            if (companyFolder == null)
                companyFolder = rootFolder.CreateFolder(SpecialFolderPath.CompanyName(), null);

            var productFolder = companyFolder.GetFolders(0).Cast<TaskScheduler.ITaskFolder>().FirstOrDefault(f => f.Name == "SmartWare");
            if (productFolder == null)
                productFolder = companyFolder.CreateFolder("SmartWare", null);

            var tasks = productFolder.GetTasks(0);

            var task = tasks.Cast<TaskScheduler.IRegisteredTask>().First(f => f.Name == name);

            task.Enabled = enabled;
        }

        /// <summary>
        /// Public dispatcher. The _1_0 and _2_0 methods above are public as well and skip the IsXP
        /// check when called directly.
        /// </summary>
        public static void EnableTask(string source, string destination, bool enabled)
        {
            if (IsXP)
                EnableTask_1_0(source, destination, enabled);
            else
                EnableTask_2_0(source, destination, enabled);
        }

        /// <summary>
        /// Builds the job name every method uses. Each non-word character of both paths becomes an
        /// underscore, and the two results are joined with no separator. Example: source C:\Docs
        /// and destination E:\ give C__Docs and E__, so the name is C__DocsE__.
        /// </summary>
        public static string TaskName(string source, string destination)
        {
            return Regex.Replace(source, @"\W", "_") + Regex.Replace(destination, @"\W", "_");
        }

        /// <summary>
        /// The path as one command-line argument: quoted, so a space does not split it, and with a
        /// trailing backslash doubled, so "E:\" does not escape the closing quote.
        /// </summary>
        private static string Argument(string path)
        {
            // Example: E:\ is returned as "E:\\", while C:\My Files only gains the surrounding
            // quotes and becomes "C:\My Files".
            return "\"" + path + (path.EndsWith("\\") ? "\\" : string.Empty) + "\"";
        }

    }


}

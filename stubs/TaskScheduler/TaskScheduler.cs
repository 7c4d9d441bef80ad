// Stand-in for the Windows Task Scheduler 2.0 service (the TaskScheduler coclass of taskschd.dll
// and the objects it hands out), which Linux does not have. It keeps the registered tasks, with
// their triggers and exec action, in an XML file and answers next run times from the triggers.
// It starts nothing itself. Compiled into WDBackupLibrary, next to the interop
// interfaces in 010_WDBackupLibrary/src/TaskScheduler/ITaskManager.cs that it implements.
// A task's last run time is so always the never-run time, which the scheduler reports for a
// task that has not run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace TaskScheduler
{
    [Guid("BAE54997-48B1-4CBE-9965-D6BE263EBEA4")]
    public interface IAction
    {
    }

    public interface ITaskFolderCollection : IEnumerable
    {
    }

    public interface IRegisteredTaskCollection : IEnumerable
    {
    }

    public enum _TASK_CREATION
    {
        TASK_CREATE = 2,
        TASK_UPDATE = 4,
        TASK_CREATE_OR_UPDATE = 6,
        TASK_DISABLE = 8
    }

    /// <summary>
    /// The task service. Connect loads the task file; every change is written back at once.
    /// </summary>
    public class TaskScheduler : ITaskService
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The task file: TASKSCHEDULER_STORE when set, else TaskScheduler/Tasks.xml under the
        /// common application data folder.
        /// </summary>
        internal static string StorePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("TASKSCHEDULER_STORE");
                if (string.IsNullOrEmpty(path))
                {
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaskScheduler", "Tasks.xml");
                }
                return path;
            }
        }

        /// <summary>
        /// Connect ignores all four arguments and checks nothing, unlike the service's Connect,
        /// which connects to the named computer and fails when it cannot; here every later call
        /// reads the task file again.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
        }

        public ITaskFolder GetFolder(string Path)
        {
            string path = TaskFolder.Normalize(Path);
            if (!TaskFolder.Load().Root.Elements("folder").Any(f => (string)f.Attribute("path") == path))
            {
                throw new FileNotFoundException(Path);
            }
            return new TaskFolder(path);
        }

        public ITaskDefinition NewTask(uint flags)
        {
            return new TaskDefinition();
        }

        internal static XDocument Read()
        {
            lock (SyncRoot)
            {
                if (File.Exists(StorePath))
                {
                    return XDocument.Load(StorePath);
                }
                return new XDocument(new XElement("tasks", new XElement("folder", new XAttribute("path", @"\"))));
            }
        }

        internal static void Write(XDocument document)
        {
            lock (SyncRoot)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StorePath));
                document.Save(StorePath);
            }
        }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string _path;

        public TaskFolder(string path)
        {
            _path = path;
        }

        internal static string Normalize(string path)
        {
            return @"\" + (path ?? string.Empty).Trim('\\');
        }

        internal static XDocument Load()
        {
            return TaskScheduler.Read();
        }

        private string Child(string name)
        {
            return Normalize(_path.TrimEnd('\\') + @"\" + name);
        }

        public string Name
        {
            get { return _path.Substring(_path.LastIndexOf('\\') + 1); }
        }

        public ITaskFolderCollection GetFolders(int flags)
        {
            string prefix = _path.TrimEnd('\\') + @"\";
            var folders = Load().Root.Elements("folder")
                .Select(f => (string)f.Attribute("path"))
                .Where(p => p.StartsWith(prefix) && p.Length > prefix.Length && p.IndexOf('\\', prefix.Length) < 0)
                .Select(p => (ITaskFolder)new TaskFolder(p));
            return new Collection<ITaskFolder>(folders);
        }

        /// <summary>
        /// An existing folder is returned here as it is, whereas the service's CreateFolder fails
        /// with an already-exists error; the security descriptor argument is ignored.
        /// </summary>
        public ITaskFolder CreateFolder(string subFolderName, object sddl)
        {
            string path = Child(subFolderName);
            XDocument document = Load();
            if (!document.Root.Elements("folder").Any(f => (string)f.Attribute("path") == path))
            {
                document.Root.Add(new XElement("folder", new XAttribute("path", path)));
                TaskScheduler.Write(document);
            }
            return new TaskFolder(path);
        }

        private XElement Folder(XDocument document)
        {
            return document.Root.Elements("folder").First(f => (string)f.Attribute("path") == _path);
        }

        public IRegisteredTaskCollection GetTasks(int flags)
        {
            var tasks = Folder(Load()).Elements("task").Select(t => (IRegisteredTask)new RegisteredTask(_path, t));
            return new Collection<IRegisteredTask>(tasks);
        }

        public void DeleteTask(string Name, int flags)
        {
            XDocument document = Load();
            XElement task = Folder(document).Elements("task").FirstOrDefault(t => (string)t.Attribute("name") == Name);
            if (null == task)
            {
                throw new FileNotFoundException(Name);
            }
            task.Remove();
            TaskScheduler.Write(document);
        }

        /// <summary>
        /// The user, password, logon type and security descriptor are ignored here, whereas the
        /// service applies them to the registered task's principal and security.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string Path, ITaskDefinition pDefinition, int flags, object UserId, object password, _TASK_LOGON_TYPE LogonType, object sddl)
        {
            XDocument document = Load();
            XElement folder = Folder(document);
            XElement existing = folder.Elements("task").FirstOrDefault(t => (string)t.Attribute("name") == Path);
            if (null != existing)
            {
                if (0 == (flags & (int)_TASK_CREATION.TASK_UPDATE))
                {
                    throw new IOException(String.Format("The task {0} already exists.", Path));
                }
                existing.Remove();
            }
            else if (0 == (flags & (int)_TASK_CREATION.TASK_CREATE))
            {
                throw new FileNotFoundException(Path);
            }
            XElement task = ((TaskDefinition)pDefinition).ToXml();
            task.SetAttributeValue("name", Path);
            task.SetAttributeValue("enabled", 0 == (flags & (int)_TASK_CREATION.TASK_DISABLE));
            folder.Add(task);
            TaskScheduler.Write(document);
            return new RegisteredTask(_path, task);
        }
    }

    /// <summary>
    /// The collections here can only be enumerated, while the service's folder and task collections
    /// also give Count and an indexer.
    /// </summary>
    internal class Collection<T> : ITaskFolderCollection, IRegisteredTaskCollection, IEnumerable<T>
    {
        private readonly List<T> _items;

        public Collection(IEnumerable<T> items)
        {
            _items = new List<T>(items);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        /// <summary>
        /// The time the scheduler reports for a task that has never run.
        /// </summary>
        private static readonly DateTime Never = new DateTime(1899, 12, 30);

        private readonly string _folder;
        private readonly XElement _task;

        public RegisteredTask(string folder, XElement task)
        {
            _folder = folder;
            _task = task;
        }

        public string Name
        {
            get { return (string)_task.Attribute("name"); }
        }

        public bool Enabled
        {
            get { return (bool)_task.Attribute("enabled"); }
            set
            {
                XDocument document = TaskScheduler.Read();
                XElement task = document.Root.Elements("folder").First(f => (string)f.Attribute("path") == _folder)
                    .Elements("task").First(t => (string)t.Attribute("name") == Name);
                task.SetAttributeValue("enabled", value);
                _task.SetAttributeValue("enabled", value);
                TaskScheduler.Write(document);
            }
        }

        /// <summary>
        /// The never-run time: nothing runs the stand-in's tasks.
        /// </summary>
        public DateTime LastRunTime
        {
            get { return Never; }
        }

        /// <summary>
        /// The earliest trigger time after now, or the never-run time for a disabled task.
        /// </summary>
        public DateTime NextRunTime
        {
            get
            {
                DateTime next = DateTime.MaxValue;
                if (Enabled)
                {
                    foreach (Trigger trigger in Definition.Triggers.Cast<Trigger>().Where(t => t.Enabled))
                    {
                        DateTime time = trigger.Next(DateTime.Now);
                        if (time < next)
                        {
                            next = time;
                        }
                    }
                }
                return next == DateTime.MaxValue ? Never : next;
            }
        }

        public ITaskDefinition Definition
        {
            get { return TaskDefinition.FromXml(_task); }
        }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        public TaskDefinition()
        {
            RegistrationInfo = new RegistrationInfo();
            Triggers = new TriggerCollection();
            Settings = new TaskSettings();
            Actions = new ActionCollection();
        }

        public IRegistrationInfo RegistrationInfo { get; set; }
        public ITriggerCollection Triggers { get; set; }
        public ITaskSettings Settings { get; set; }
        public IActionCollection Actions { get; set; }

        internal XElement ToXml()
        {
            return new XElement("task",
                new XElement("registration", new XAttribute("author", RegistrationInfo.Author ?? string.Empty), new XAttribute("description", RegistrationInfo.Description ?? string.Empty)),
                new XElement("settings", new XAttribute("disallowStartIfOnBatteries", Settings.DisallowStartIfOnBatteries)),
                Triggers.Cast<Trigger>().Select(t => t.ToXml()),
                Actions.Cast<ExecAction>().Select(a => new XElement("exec", new XAttribute("id", a.Id ?? string.Empty), new XAttribute("path", a.Path ?? string.Empty), new XAttribute("arguments", a.Arguments ?? string.Empty))));
        }

        internal static TaskDefinition FromXml(XElement task)
        {
            TaskDefinition definition = new TaskDefinition();
            XElement registration = task.Element("registration");
            definition.RegistrationInfo.Author = (string)registration.Attribute("author");
            definition.RegistrationInfo.Description = (string)registration.Attribute("description");
            definition.Settings.DisallowStartIfOnBatteries = (bool)task.Element("settings").Attribute("disallowStartIfOnBatteries");
            foreach (XElement trigger in task.Elements("trigger"))
            {
                ((TriggerCollection)definition.Triggers).Add(Trigger.FromXml(trigger));
            }
            foreach (XElement exec in task.Elements("exec"))
            {
                ExecAction action = (ExecAction)definition.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
                action.Id = (string)exec.Attribute("id");
                action.Path = (string)exec.Attribute("path");
                action.Arguments = (string)exec.Attribute("arguments");
            }
            return definition;
        }
    }

    internal class RegistrationInfo : IRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    internal class TaskSettings : ITaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; }
    }

    internal class RepetitionPattern : IRepetitionPattern
    {
        public string Interval { get; set; }
    }

    internal class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
    }

    internal class ActionCollection : IActionCollection
    {
        private readonly List<IAction> _actions = new List<IAction>();

        /// <summary>
        /// Only exec actions can be made here, and any other type throws NotSupportedException,
        /// whereas the service also makes other action types such as COM handler actions.
        /// </summary>
        public IAction Create(_TASK_ACTION_TYPE Type)
        {
            if (_TASK_ACTION_TYPE.TASK_ACTION_EXEC != Type)
            {
                throw new NotSupportedException(Type.ToString());
            }
            ExecAction action = new ExecAction();
            _actions.Add(action);
            return action;
        }

        public IEnumerator GetEnumerator()
        {
            return _actions.GetEnumerator();
        }
    }

    internal class TriggerCollection : ITriggerCollection
    {
        private readonly List<Trigger> _triggers = new List<Trigger>();

        /// <summary>
        /// Only daily, weekly and monthly day-of-week triggers can be made here, and any other type
        /// throws NotSupportedException, whereas the service also makes boot, logon, idle, event,
        /// monthly and other triggers.
        /// </summary>
        public ITrigger Create(_TASK_TRIGGER_TYPE2 Type)
        {
            switch (Type)
            {
                case _TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY:
                case _TASK_TRIGGER_TYPE2.TASK_TRIGGER_WEEKLY:
                case _TASK_TRIGGER_TYPE2.TASK_TRIGGER_MONTHLYDOW:
                    break;
                default:
                    throw new NotSupportedException(Type.ToString());
            }
            Trigger trigger = new Trigger(Type);
            _triggers.Add(trigger);
            return trigger;
        }

        internal void Add(Trigger trigger)
        {
            _triggers.Add(trigger);
        }

        public IEnumerator GetEnumerator()
        {
            return _triggers.GetEnumerator();
        }
    }

    /// <summary>
    /// A daily, weekly or monthly day-of-week trigger. Days of week are bit 0 = Sunday to bit 6 =
    /// Saturday, weeks of month bit 0 = first to bit 3 = fourth and bit 4 = last, months of year
    /// bit 0 = January.
    /// </summary>
    internal class Trigger : IDailyTrigger, IWeeklyTrigger, IMonthlyDOWTrigger
    {
        public Trigger(_TASK_TRIGGER_TYPE2 type)
        {
            Type = type;
            Repetition = new RepetitionPattern();
            DaysInterval = 1;
        }

        public _TASK_TRIGGER_TYPE2 Type { get; private set; }
        public string Id { get; set; }
        public IRepetitionPattern Repetition { get; set; }
        public string StartBoundary { get; set; }
        /// <summary>
        /// A new trigger starts disabled here, because the property defaults to false, whereas the
        /// service's triggers start enabled; NextRunTime skips disabled triggers, so a caller that
        /// never sets this gets the never-run time.
        /// </summary>
        public bool Enabled { get; set; }
        public short DaysInterval { get; set; }
        public short DaysOfWeek { get; set; }
        public short WeeksOfMonth { get; set; }
        public short MonthsOfYear { get; set; }

        private DateTime Start
        {
            get { return DateTime.Parse(StartBoundary, System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The spacing of a daily trigger: its repetition interval when it has one, else its day
        /// interval.
        /// </summary>
        private TimeSpan Period
        {
            get
            {
                // A repetition interval here replaces the day spacing altogether, so "PT1H" makes
                // an hourly trigger for good, whereas the service repeats the task at that
                // interval only within each occurrence, for the repetition's duration.
                if (!string.IsNullOrEmpty(Repetition.Interval))
                {
                    return XmlConvert.ToTimeSpan(Repetition.Interval);
                }
                return TimeSpan.FromDays(Math.Max((short)1, DaysInterval));
            }
        }

        private bool OnDay(DateTime day)
        {
            if (0 == (DaysOfWeek & (1 << (int)day.DayOfWeek)))
            {
                return false;
            }
            if (_TASK_TRIGGER_TYPE2.TASK_TRIGGER_MONTHLYDOW == Type)
            {
                bool last = day.Day + 7 > DateTime.DaysInMonth(day.Year, day.Month);
                bool week = (0 != (WeeksOfMonth & (1 << ((day.Day - 1) / 7)))) || (last && 0 != (WeeksOfMonth & 0x10));
                return week && 0 != (MonthsOfYear & (1 << (day.Month - 1)));
            }
            return true;
        }

        /// <summary>
        /// The first trigger time after the given time.
        /// </summary>
        public DateTime Next(DateTime after)
        {
            DateTime start = Start;
            if (start > after)
            {
                if (_TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY == Type || OnDay(start))
                {
                    return start;
                }
                after = start;
            }
            if (_TASK_TRIGGER_TYPE2.TASK_TRIGGER_DAILY == Type)
            {
                long periods = (after - start).Ticks / Period.Ticks + 1;
                return start.AddTicks(periods * Period.Ticks);
            }
            for (DateTime day = after.Date; day < after.Date.AddYears(2); day = day.AddDays(1))
            {
                DateTime time = day + start.TimeOfDay;
                if (time > after && OnDay(day))
                {
                    return time;
                }
            }
            return DateTime.MaxValue;
        }

        internal XElement ToXml()
        {
            return new XElement("trigger",
                new XAttribute("type", Type),
                new XAttribute("id", Id ?? string.Empty),
                new XAttribute("enabled", Enabled),
                new XAttribute("start", StartBoundary ?? string.Empty),
                new XAttribute("repetition", Repetition.Interval ?? string.Empty),
                new XAttribute("daysInterval", DaysInterval),
                new XAttribute("daysOfWeek", DaysOfWeek),
                new XAttribute("weeksOfMonth", WeeksOfMonth),
                new XAttribute("monthsOfYear", MonthsOfYear));
        }

        internal static Trigger FromXml(XElement element)
        {
            Trigger trigger = new Trigger((_TASK_TRIGGER_TYPE2)Enum.Parse(typeof(_TASK_TRIGGER_TYPE2), (string)element.Attribute("type")));
            trigger.Id = (string)element.Attribute("id");
            trigger.Enabled = (bool)element.Attribute("enabled");
            trigger.StartBoundary = (string)element.Attribute("start");
            trigger.Repetition.Interval = (string)element.Attribute("repetition");
            trigger.DaysInterval = (short)(int)element.Attribute("daysInterval");
            trigger.DaysOfWeek = (short)(int)element.Attribute("daysOfWeek");
            trigger.WeeksOfMonth = (short)(int)element.Attribute("weeksOfMonth");
            trigger.MonthsOfYear = (short)(int)element.Attribute("monthsOfYear");
            return trigger;
        }
    }
}

/*
 * Writes log entries to the Windows event log under a configured source. The log name and source
 * come from settings, defaulting to the Application log and the product name. Init runs the base
 * settings chain first, because the source default depends on ProductName, and then registers the
 * source if it is not yet known.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Security;

namespace TelroRel
{
    public class EventLogger : BaseInternalLogger
    {
        private string EventLogName { get; set; }
        private string EventLogSource { get; set; }

        #region Constructors

        public EventLogger()
        {
            Init();
        }

        public EventLogger(NameValueCollection settings)
        {
            _settings = settings;
            Init();
        }

        #endregion

        protected override void Init()
        {
            base.Init();

            EventLogName = _settings["EventLogName"];
            if (string.IsNullOrEmpty(EventLogName))
                EventLogName = "Application";

            EventLogSource = _settings["EventLogSource"];
            if (string.IsNullOrEmpty(EventLogSource))
                EventLogSource = ProductName;

            // Both helpers catch SecurityException and print it to the console. A denied lookup
            // therefore reads as a missing source, and a denied creation leaves the source
            // unregistered without stopping construction.
            if (!EntryLogSourceExists(EventLogSource))
                EntryLogCreateEventSource(EventLogSource, EventLogName);
        }

        /// <summary>
        /// The base Log arrives here with FormatDetails text and always writes an Information entry
        /// with event id 0.
        /// </summary>
        protected override void DoLog(string message, Exception ex = null)
        {
            EntryLogWriteEntry(EventLogSource, message, EventLogEntryType.Information, 0);
        }

        /// <summary>
        /// Writes only the raw message as a Warning entry. This skips FormatDetails and DoLog, so
        /// location and exception are not written.
        /// </summary>
        public override void LogWarning(string message, string location = "", Exception exception = null)
        {
            EntryLogWriteEntry(EventLogSource, message, EventLogEntryType.Warning, 0); 
        }

        /// <summary>
        /// Same as LogWarning but with the Error entry type.
        /// </summary>
        public override void LogError(string message, string location = "", Exception exception = null)
        {
            EntryLogWriteEntry(EventLogSource, message, EventLogEntryType.Error, 0);
        }

        public override void FlushLog()
        {
            //Nothing to do.
        }

        private bool EntryLogSourceExists(string source)
        {
            bool exists = false;
            try
            {
                exists = EventLog.SourceExists(source);
            }
            catch (SecurityException e)
            {
                Console.WriteLine("EventLogger.EntryLogSourceExists threw an exception: " + e.ToString());
            }

            return exists;
        }

        private bool EntryLogCreateEventSource(string source, string log)
        {
            try
            {
                EventLog.CreateEventSource(source, log);
                return true;
            }
            catch (SecurityException e)
            {
                Console.WriteLine("EventLogger.EntryLogCreateEventSource threw an exception: " + e.ToString());
            }
            return false;
        }

        private void EntryLogWriteEntry(string source, string message, EventLogEntryType entryType, int eventId)
        {
            EventLog.WriteEntry(source, message, entryType, eventId);
        }

        private void DumpEntries()
        {
            using (var serviceLog = new EventLog(EventLogName))
            {
                Console.WriteLine("Log: " + EventLogName);

                foreach (EventLogEntry entry in serviceLog.Entries)
                {
                    if (entry.Source == EventLogSource)
                    {
                        Console.WriteLine("\t" + entry.Source);
                    }
                }
            }
        }
    }
}

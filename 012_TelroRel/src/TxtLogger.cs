/*
 * Appends text lines to a log file through one StreamWriter, flushes it from a one-second timer,
 * and rotates the file once it grows past a size limit. Writers and the timer share _syncRoot.
 * DoLog waits for the lock, while Save and CheckLogSize only try it and skip that tick when it is
 * busy. Rotation renames the current file with a timestamp suffix, reopens a fresh file at the
 * same path, and deletes rotated files older than the two newest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace TelroRel
{
    public class TxtLogger
    {
        private string _logFilePath = string.Empty;
        /// <summary>
        /// Limit in whole megabytes; 0 disables rotation in CheckLogSize. TxtFileLogger replaces
        /// this default.
        /// </summary>
        private UInt64 _logFileMaxSize = 16;

        private StreamWriter _logFile;

        private object _syncRoot = new object();

        private Timer _saveTimer;

        /// <summary>
        /// _currentEntryCount counts lines written, and _lastEntryCount holds that count at the
        /// last flush. Save flushes only when the two differ.
        /// </summary>
        private int _currentEntryCount;
        private int _lastEntryCount;

        #region Constructors

        public TxtLogger()
        {
            _logFilePath = LogFilePath;

            // Elapsed fires on a thread-pool thread every 1000 ms, so saving runs alongside
            // callers of Log.
            _saveTimer = new Timer(1000);
            _saveTimer.Elapsed += OnSaveTimerElapsed;

            _currentEntryCount = 0;
            _lastEntryCount = 0;

            _saveTimer.Enabled = true;
        }

        #endregion

        #region Properties

        public string LogFilePath 
        {
            get { return _logFilePath; }

            set
            {
                if (value == _logFilePath) return;

                lock (_syncRoot)
                {
                    try
                    {
                        var fileInfo = new FileInfo(value);
                        if (!fileInfo.Directory.Exists)
                        {
                            Directory.CreateDirectory(fileInfo.Directory.FullName);
                        }

                        _logFilePath = value;

                        // The old writer is flushed and closed before the new one opens, so its
                        // buffered lines land in the previous file.
                        if (null != _logFile && _logFile.BaseStream != null)
                        {
                            try
                            {
                                _logFile.Flush();
                                _logFile.Close();
                            }
                            catch { } // Eat it
                        }

                        // Opens in append mode so earlier content is kept. Exceptions anywhere in
                        // this setter are swallowed and never reach the caller.
                        _logFile = new StreamWriter(_logFilePath, true);
                    }
                    catch
                    { }
                }
            }
        }

        public UInt64 LogFileMaxSize
        {
            get { return _logFileMaxSize; }
            set { _logFileMaxSize = value; }
        }

        public string Company { get; set; }
        public string Product { get; set; }

        #endregion

        #region Public Methods

        public void Log(string msg, bool logToOutputWindow, Exception ex = null)
        {
            DoLog(msg, logToOutputWindow, ex);
        }

        public void FlushLog()
        {
            SaveLogToDisk();
        }

        #endregion

        #region Protected Methods

        private void DoLog(string msg, bool logToOutputWindow, Exception ex = null)
        {
            try
            {
                if (logToOutputWindow)
                    BaseInternalLogger.DoLogToOutputWindow(msg, ex);
                
                lock (_syncRoot)
                {
                    // Reopens the writer when it exists but its stream is gone, or creates it on
                    // first use. Both paths open LogFilePath for appending.
                    if (null != _logFile && null == _logFile.BaseStream)
                    {
                        _logFile.Close();
                        _logFile = new StreamWriter(LogFilePath, true);
                    }
                    else if (null == _logFile)
                    {
                        _logFile = new StreamWriter(LogFilePath, true);
                    }

                    try
                    {
                        msg += BaseInternalLogger.GetExceptionInfo(ex);
                        _logFile.WriteLine(msg);

                        // Counted only after a successful write, so Save sees the line as pending.
                        ++_currentEntryCount;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    } 
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        private bool Save()
        {
            if (null == _logFile)
            {
                return false;
            }

            bool result = true;
            // TryEnter returns at once when a writer holds the lock. The method then reports
            // success without flushing, and the pending lines go out on a later tick or FlushLog.
            if (Monitor.TryEnter(_syncRoot))
            {
                try
                {
                    // Example: counts 5 and 3 cause a flush and set the last count to 5; a second
                    // tick with 5 and 5 does nothing.
                    if (_lastEntryCount < _currentEntryCount && LogFilePath != null)
                    {
                        _lastEntryCount = _currentEntryCount;
                        _logFile.Flush();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                    result = false;
                }
                finally
                {
                    Monitor.Exit(_syncRoot);
                }
            }

            return result;
        }

        private void CheckLogSize()
        {
            if (0 == _logFileMaxSize)
            {
                // No max size
                return;
            }

            if (Monitor.TryEnter(_syncRoot))
            {
                try
                {
                    var fi = new FileInfo(LogFilePath);
                    if (!fi.Exists)
                        return;

                    // We are storing the maximum log file size in Megabytes in the config file.
                    var currentDataFileSize = fi.Length/(1024*1024);

                    // Integer division rounds the size down. With a limit of 16, a 16.9 MB file
                    // reads as 16 and is kept, while a 17 MB file exceeds it and is rotated.
                    if (_logFileMaxSize < (UInt64)currentDataFileSize && null != _logFile
                        && null != _logFile.BaseStream)
                    {
                        try
                        {
                            // The writer is closed first so the file can be moved; a new writer
                            // then recreates the file at the original path.
                            _logFile.Close();
                            VersionLogFile();
                            _logFile = new StreamWriter(LogFilePath, true);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(e.ToString());
                        }
                    }
                }
                catch (Exception e)
                {

                    Trace.WriteLine(e.ToString());
                }
                finally
                {
                    Monitor.Exit(_syncRoot);
                }
            }
        }

        private void VersionLogFile()
        {
            try
            {
                var logFileExt = Path.GetExtension(LogFilePath);
                var logFileNameNoExt = Path.GetFileNameWithoutExtension(LogFilePath);
                var directory = Path.GetDirectoryName(LogFilePath);

                // The current file is renamed in place with a millisecond timestamp, e.g. Svc.txt
                // becomes Svc-<yyyy-MM-dd_HH-mm-ss-fff>.txt.
                const string dateFormat = "-yyyy-MM-dd_HH-mm-ss-fff";
                var periodInfo = DateTime.Now.ToString(dateFormat);

                var newPath = Path.Combine(directory, logFileNameNoExt + periodInfo + logFileExt);
                File.Move(LogFilePath, newPath);
                PurgeLogFiles();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        private void PurgeLogFiles()
        {
            try
            {
                var logFileExt = Path.GetExtension(LogFilePath);
                var logFileNameNoExt = Path.GetFileNameWithoutExtension(LogFilePath);

                const string dateFormat = "[0-9]{4}-[0-9]{2}-[0-9]{2}";
                const string timeFormat = @"[0-9]{2}-[0-9]{2}-[0-9]{2}-[0-9]{3}";

                // The pattern matches only names in the exact form VersionLogFile produces. Other
                // files with the same prefix, such as Svc-old.txt, are left alone.
                var regEx = "^" + Regex.Escape(logFileNameNoExt) + "-" + dateFormat + "_" + timeFormat + Regex.Escape(logFileExt) + "$";
                var directory = Path.GetDirectoryName(LogFilePath);
                var folder = new DirectoryInfo(directory);
                // The wildcard narrows the listing and the regex filters it. Sorting by last write
                // time puts the newest rotated files first.
                var fileList = folder.GetFiles(logFileNameNoExt + "-*" + logFileExt).Where(info => Regex.IsMatch(info.Name, regEx)).OrderByDescending(info => info.LastWriteTime).ToList();

                // The two newest rotated files are kept and every older match is deleted. A failed
                // delete is traced and the rest continue.
                var keepers = fileList.Take(Math.Max(0, 2)).ToList();
                var toDelete = fileList.Except(keepers);
                foreach (var file in toDelete.OfType<FileInfo>())
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        #endregion

        #region Delegate Methods

        private void OnApplicationExit(object sender, EventArgs e)
        {
            try
            {
                if (_logFile != null)
                {
                    _logFile.Close();
                }
            }
            catch { } // Don't care.
        }

        private void OnSaveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SaveLogToDisk();
        }

        /// <summary>
        /// Shared by the timer and FlushLog: flush pending lines first, then check whether the file
        /// needs rotating.
        /// </summary>
        private void SaveLogToDisk()
        {
            try
            {
                Save();
                CheckLogSize();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        #endregion
    }
}

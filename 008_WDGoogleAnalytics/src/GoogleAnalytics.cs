/*
 * Queues event hits for a Google Analytics collect endpoint and sends them one at a time on
 * thread-pool callbacks. SendInfo builds the query for each event, adds it to a locked queue and
 * sets ProcessQueueEvent. The constructor starts a task that registers ProcessQueueCallback
 * against that event, then blocks until CancellationEvent is set or the token is cancelled, after
 * which it disposes the object. Each callback sends one queued hit and sets the event again, so a
 * backlog drains as a chain of callbacks. Logging goes through a lazily built static Logger shared
 * by all instances and gated by the static IsLogging flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WDHttpHelper;
using TelroRel;
using WDUtilities;

namespace WDGoogleAnalytics
{
  public class GoogleAnalytics
  {
    #region Protected Members

    /// <summary>
    /// Base address built from GoogleAnalyticsURL in Init; each hit's relative "collect?..." string
    /// is passed to the helper along with it.
    /// </summary>
    protected Uri _urlToUse;

    /// <summary>
    /// Pairs one encoded hit with whether the helper should log its request and response.
    /// </summary>
    protected class AnalyticInfo
    {
      public string Info;
      public bool LogInfo;
      public AnalyticInfo( string info, bool logInfo )
      {
        Info = info;
        LogInfo = logInfo;
      }
    }

    #endregion

    /// <summary>
    /// Static and writable, so a change affects every instance's later hits; these are sent as the
    /// aip and v parameters.
    /// </summary>
    public static string AIP = "1";
    public static string V = "1";

    protected static string GoogleAnalyticsURL = "http://www.google-analytics.com/";

    /// <summary>
    /// Set once in Init to the SHA-256 hex of the constructor's name argument, so the raw name is
    /// never put in a hit.
    /// </summary>
    public string CID { get; protected set; }
    public string TID { get; protected set; }
    public string AN  { get; protected set; }
    public string AV { get; protected set; }

    protected HttpHelper _httpHelper { get; set; }
    /// <summary>
    /// Guarded by locking the queue itself rather than ProcessQueueRoot, so SendInfo can enqueue
    /// while a callback is sending.
    /// </summary>
    protected Queue<AnalyticInfo> _infoQueue = new Queue<AnalyticInfo>();

    /// <summary>
    /// ProcessQueueRoot limits sending to one callback at a time; ProcessQueueEvent is the
    /// auto-reset signal that wakes the registered callback.
    /// </summary>
    protected readonly Object      ProcessQueueRoot;
    protected readonly AutoResetEvent     ProcessQueueEvent;
    public  ManualResetEvent        CancellationEvent { get; private set; }
    public  CancellationTokenSource Continue          { get; private set; }
    public  RegisteredWaitHandle    ProcessQueueHandle { get; protected set; }

    public GoogleAnalytics(string name, string tid, string an, string av)
    {
      Continue = new CancellationTokenSource();
      CancellationEvent = new ManualResetEvent(false);
      ProcessQueueEvent = new AutoResetEvent(false);
      ProcessQueueRoot = new Object();

      Init(name, tid, an, av);
      // The task keeps one thread-pool thread blocked in PerformSendInfo for the life of the
      // object.
      Task.Factory.StartNew(() =>
        {
          PerformSendInfo(true);
        }, Continue.Token);
    }

    protected void Init(string name, string tid, string an, string av)
    {
      CID = ComputeHash(name);
      TID = tid;
      AN = an;
      AV = av;
      _urlToUse = new Uri(GoogleAnalyticsURL);

      // Both retry settings are zero, and DoSendInfo adds no retry of its own.
      var config = new KeyValueConfigurationCollection();
      config.Add("RetryCount", "0");
      config.Add("UploadRetryCount", "0");
      _httpHelper = new HttpHelper( config );
      // Routes the helper's logging to the static methods below, so it obeys IsLogging too.
      _httpHelper.LogStream += LogStream;
      _httpHelper.LogString += LogString;
    }

    /// <summary>
    /// For hash bytes 0xAB, 0x01, BitConverter gives "AB-01", which becomes "ab01"; a full SHA-256
    /// yields 64 lowercase hex characters. A null value throws from GetBytes.
    /// </summary>
    public static string ComputeHash(string value)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      HashAlgorithm algorithm = new SHA256Managed();
      byte[] hash = algorithm.ComputeHash(bytes);
      string hashString = BitConverter.ToString(hash).Replace("-", String.Empty);
      return hashString.ToLower();
    }

    #region IDisposable Support

    protected bool Disposed { get; set; }

    /// <summary>
    /// Performs both automatic and manual clean ups.
    /// </summary>
    protected void Dispose(bool disposing)
    {
      if (Disposed == false)
      {
        CancellationEvent.Set();
        Continue.Cancel();

        // Cancellation is signalled first, so new callbacks return early. Taking ProcessQueueRoot
        // then waits for any callback that is mid-send before unregistering.
        lock (ProcessQueueRoot)
        {
          if (ProcessQueueHandle != null)
          {
            try
            {
              ProcessQueueHandle.Unregister( ProcessQueueEvent );
            }
            catch
            {
            }
            finally
            {
              ProcessQueueHandle = null;
            }
          }
        }

        // Reading Logger goes through the lazy getter, so this flushes even a logger built just
        // now. The logger is static, so clearing it affects every instance, and the next read
        // builds a new one.
        if (Logger != null)
        {
          try
          {
            Logger.FlushLog();
          }
          catch
          {
          }
          finally
          {
            Logger = null;
          }
        }
      }
      // The Disposed check makes the second call, from PerformSendInfo's finally after an outside
      // Dispose, do nothing.
      Disposed = true;
    }

    /// <summary>
    /// Called by users to clean up this object.
    /// </summary>
    public virtual void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }


    #endregion

    /// <summary>
    /// The hit has already left the queue, so a failure drops it. The WebException's response is
    /// closed to release it, and all other exceptions are swallowed.
    /// </summary>
    protected virtual void DoSendInfo( AnalyticInfo info )
    {
      try
      {
        HttpWebRequest request = _httpHelper.GetRequest(_urlToUse, info.Info, logInfo: info.LogInfo);
        _httpHelper.GetResponse(request, logInfo: info.LogInfo, incrementRetActivity: false)?.Close();
      }
      catch (WebException ex)
      {
        ex.Response?.Close();
      }
      catch
      {
      }
    }

    public virtual void SendInfo( string ec, string ea, string el = null, bool logInfo = true )
    {
      try
      {
        Dictionary<string, string> data = new Dictionary<string, string>();
        data.Add( "cid", CID );
        data.Add( "tid", TID );
        data.Add( "v", V );
        data.Add( "an", AN );
        data.Add( "av", AV );
        data.Add( "aip", AIP );
        data.Add( "t", "event" );
        data.Add( "ec", ec );
        data.Add( "ea", ea );
        // A null or empty label is sent as an empty el value.
        data.Add( "el", string.IsNullOrEmpty( el ) ? string.Empty : el );
      
        // Any exception from here on, including from GetParameters, is swallowed and the event is
        // not queued.
        string info = string.Format("collect?{0}", _httpHelper.GetParameters(data));
        AnalyticInfo analyticInfo = new AnalyticInfo( info, logInfo );
        lock (_infoQueue)
        {
          _infoQueue.Enqueue( analyticInfo );
        }
        StartProcessingQueue();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Runs on a thread-pool thread each time ProcessQueueEvent is set, and sends at most one hit
    /// per call.
    /// </summary>
    protected virtual void ProcessQueueCallback( object state, bool timeOut )
    {
      if (Continue.IsCancellationRequested == true )
        return;

      // TryEnter instead of lock: if another callback holds the root, this one returns at once
      // instead of waiting.
      if (Monitor.TryEnter(ProcessQueueRoot) == true )
      {
        bool onceMore = false;

        try
        {
          if (CancellationEvent.WaitOne(0) || Continue.Token.WaitHandle.WaitOne(0))
            return;

          AnalyticInfo info = null;
          lock (_infoQueue)
          {
            if ( _infoQueue.Count > 0 )
              info = _infoQueue.Dequeue();
          }
          // With three hits queued and one signal, the callback sends the first and re-signals,
          // then the second, then the third. A fourth call finds the queue empty, leaves onceMore
          // false and ends the chain.
          if ( info != null )
          {
            DoSendInfo( info );
            onceMore = true;
          }
        }
        catch
        {
        }
        finally
        {
          // The root is released before re-signalling, so the next callback's TryEnter can
          // succeed.
          Monitor.Exit(ProcessQueueRoot);
          if (onceMore == true )
          {
            StartProcessingQueue();
          }
        }
      }
    }

    protected virtual void StartProcessingQueue()
    {
      // Once either cancellation signal is set, no further callbacks are woken.
      if (CancellationEvent.WaitOne(0) == true )
        return;

      if (Continue.Token.WaitHandle.WaitOne(0) == true )
        return;

      ProcessQueueEvent.Set();
    }

    protected virtual void PerformSendInfo( bool isContinuous )
    {
      if (Continue.Token.WaitHandle.WaitOne(0) == true)
        return;

      try
      {
        // With a timeout of -1 and executeOnlyOnce false, the callback runs on every signal and
        // never on a timer. The following StartProcessingQueue picks up hits queued before
        // registration.
        ProcessQueueHandle = ThreadPool.RegisterWaitForSingleObject(ProcessQueueEvent, new WaitOrTimerCallback(ProcessQueueCallback), this, -1, false);
        StartProcessingQueue();

        var handles = new WaitHandle[] { CancellationEvent, Continue.Token.WaitHandle };
        // WaitAny with no timeout returns only 0 or 1, so the switch returns on the first pass.
        // With isContinuous false the loop is skipped and the finally disposes at once.
        while (isContinuous == true)
        {
          switch (WaitHandle.WaitAny(handles))
          {
            case 0:
              // An outside Dispose sets CancellationEvent; the token is also cancelled here so
              // every path sees cancellation.
              Continue.Cancel();
              return;

            case 1:
              return;
          }
        }
      }
      catch
      {
      }
      finally
      {
        // Ends the object's life whenever this task ends, including when registration throws.
        Dispose();
      }
    } 

    #region Convenience methods

    public void OperatingSystem()
    {
      // The label reads like "<OSVersion> (64 bit)".
      SendInfo( "Computer System", "Operating System", string.Format( "{0} {1}", ComputerMgr.OSVersion, ( Environment.Is64BitOperatingSystem ? "(64 bit)" : "(32 bit)" ) ) );
    }

    public void AppVersion( string ea, string version )
    {
      SendInfo( "Computer System", ea, version );
    }

    public void AppVersion( string ea, Version version )
    {
      // A null version throws here, before SendInfo's own catch.
      string strVersion = version.ToString();
      AppVersion( ea, strVersion );
    }

    /// <summary>
    /// Track a FFQ device was selected, type of device.
    /// </summary>
    /// <param name="type"></param>
    public void SelectedDeviceType( string type )
    {
      SendInfo( "Adding A NAS Device", "Device Type", type );
    }


    #endregion

    #region Logging

    /// <summary>
    /// Static, so one flag governs logging for every instance; it defaults to on.
    /// </summary>
    static bool _isLogging = true;
    public static bool IsLogging
    {
      get
      {
        return _isLogging;
      }
      set
      {
        _isLogging = value;
      }
    }

    static Logger _logger = null;
    public static Logger Logger
    {
      get
      {
        // Built on first read. With AppName "MyApp" on Windows the folder value is
        // "MyApp\Analytics"; a missing AppName concatenates as empty, giving "\Analytics".
        if ( _logger == null )
        {
          NameValueCollection hInit = new NameValueCollection();
          string appName = ConfigurationManager.AppSettings["AppName"];
          hInit.Add("AppName", appName + System.IO.Path.DirectorySeparatorChar + "Analytics");
          hInit.Add("LogType", "txt");
          hInit.Add("LogFileName", "Analytics.log");
          hInit.Add("LogFileMaxSize", "16");
          _logger = new Logger(hInit);
        }
        return _logger;
      }

      set
      {
        _logger = value;
      }
    }

    /// <summary>
    /// Logs the stream from the inStream parameter and resets the inStream position to the 
    /// 0, begining, of the stream.
    /// </summary>
    /// <param name="inStream">The stream to be logged</param>
    /// <param name="forceLogging">A flag to override the static logging flag to log regardless.</param>
    public static void LogStream(Stream inStream, string location = "GoogleAnalytics", bool forceLogging = false)
    {
      if (!IsLogging && !forceLogging)
      {
        return;
      }

      // if we're logging, as a general rule, we want to catch and not
      // throw when it goes bad.
      if (inStream == null)
      {
        return;
      }

      MemoryStream stream = new MemoryStream();
      try
      {
        lock (stream)
        {

          // start with a clean copy
          inStream.CopyTo(stream);
          // Reads from the stream's current position to its end and decodes the bytes as UTF-8.
          string xmlResult = Encoding.UTF8.GetString(stream.ToArray());
          LogString(xmlResult, location, false);

        }
      }
      catch (System.Exception)
      {
        stream.Dispose();
      }
      finally
      {
        // Rewinds to the start whether or not logging worked, so the caller can read the stream
        // again.
        inStream.Seek(0, SeekOrigin.Begin);
      }
    }

    /// <summary>
    /// This method logs the contents of a string as a log INFO entry or
    /// if the force log flag is set.
    /// </summary>
    /// <param name="message">The message to be logged.</param>
    public static void LogString(string message, string location = "GoogleAnalytics", bool forceLogging = false)
    {
      if (!IsLogging && !forceLogging)
      {
        return;
      }

      // The Logger getter builds the shared logger here if none exists yet.
      Logger.Log(message, location);
    }
    /// <summary>
    /// This method logs the contents of a string as a log ERROR entry or
    /// if the force log flag is set.
    /// </summary>
    /// <param name="message">The message to be logged.</param>
    public static void LogError(string message, string location = "GoogleAnalytics", bool forceLogging = false)
    {
      if (!IsLogging && !forceLogging)
      {
        return;
      }

      // Same gate as LogString, but written as an error entry.
      Logger.LogError(message, location);
    }
    #endregion

  }
}

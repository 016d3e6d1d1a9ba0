/*
 * Central debug output for the process. Write filters each message by bitmask level and sends it
 * to three sinks: registered remote callbacks, a per-process log file, and the console or a
 * console event. Init creates the log folder, routes the shared Log facade here through
 * SODebugAdapter and applies the starting levels. For a non-zero port it also hosts
 * ComDebugService, so remote clients can set their own stream level and the file level. The
 * callback list and all output share statusLock. Init must run first, because OpenDebugFile needs
 * the folder it sets.
 */
using System.IO;
using System.ServiceModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.Threading;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Common
{
  /// <summary>
  /// Central logging and debug emissions  
  /// </summary>
  public static class SODebug
  {
    /// <summary>
    /// Remote listeners with their level masks; every read and change happens under statusLock.
    /// </summary>
    private static List<DebugSockCallback> callbacks = new List<DebugSockCallback>();
    private static ServiceHost svcdebug;
    private static ComDebugService comdebug;
    /// <summary>
    /// Open log writer, or null when file logging is off or after a write has failed.
    /// </summary>
    private static StreamWriter _stream;
    private static bool _console;
    /// <summary>
    /// When true, console lines go to ConsoleDebugMessageEvent instead of Console.
    /// </summary>
    private static bool _consoleevent;
    private static int filecount = 5;  //default in all file methods
    private static int filesize = 2049000;
    private static int conlevel, filelevel;
    public delegate void ConsoleDebugMessageDelegate(string message);
    public static event ConsoleDebugMessageDelegate ConsoleDebugMessageEvent;
    /// <summary>
    /// Last Label2 text sent, replayed to any listener that registers at the Install level.
    /// </summary>
    private static string lastlable2string = string.Empty;
    private static object statusLock = new object();
    private static bool _initialized = false;

    public static bool Init(int port, int clevel, int flevel, bool conevent, string directory)
    {
      // Only the first call does any work, and later calls return true at once whatever their
      // arguments.
      if(_initialized)
      {
        return true;
      }
      _initialized = true;
      if (string.IsNullOrEmpty(directory))
      {
        throw new InvalidProgramException("Invalid directory for logs.");
      }
      _logDirectory = Path.Combine(directory, "Log");
      if (!Directory.Exists(_logDirectory))
      {
        Directory.CreateDirectory(_logDirectory);
      }
      // From here on, messages written through the shared Log facade arrive in WriteDbg via the
      // adapter.
      Log.SetLogAdapter(new SODebugAdapter());
      _consoleevent = conevent;
      if (clevel > 0)
        SetDebugLevel(DebugLevelMode.Console, clevel);
      if (flevel > 0)
      {
        // Passes the current values back in, so size and count keep their defaults here.
        SetFileValues(filesize, filecount);
        SetDebugLevel(DebugLevelMode.File, flevel);
      }
      var fileVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
      // Written after the levels are set, so it reaches whichever outputs were just turned on.
      WriteDbg(DebugLevel.Main, $"AppData loaded for {AppDomain.CurrentDomain.FriendlyName} listen port {port} version {fileVer.ProductVersion}");
      // Port 0 means no remote debug service, and Init then succeeds without hosting anything.
      if (port != 0)
      {
        return OpenDebugPort(port);
      }
      return true;
    }

    /// <summary>
    /// Hosts the debug service on the port. Kept out of Init because runtimes without the WCF
    /// service host reject a whole method that names it, even when this branch is not taken.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool OpenDebugPort(int port)
    {
        // The service is hosted as this single instance, and its two events feed the handlers at
        // the end of this class.
        comdebug = new ComDebugService();
        comdebug.OnDebugMode += new ComDebugService.DebugModeEventHandler(debugservice_OnDebugMode);
        comdebug.OnDebugFileLevel += new ComDebugService.DebugFileLevelEventHandler(debugservice_OnDebugFileLevel);
        svcdebug = new ServiceHost(comdebug);

        var binding = WcfUtil.GetBinding<NetTcpBinding>(false, false, false);
        // A 24-hour receive timeout keeps an idle debug session open on the channel.
        binding.ReceiveTimeout = new TimeSpan(24, 0, 0);
        svcdebug.AddServiceEndpoint(typeof(IComDebugService),binding,
          WcfUtil.GetAddress<NetTcpBinding>("localhost", port, "Dbg", false));

        try
        {
          // A failure to open is logged and becomes a false result from Init.
          svcdebug.Open();
        }
        catch (Exception e1)
        {
          WriteDbg(e1);
          return false;
        }
        WriteDbg(DebugLevel.Detail, "Debug ports open");
        return true;
    }
    public static void Close()
    {
      // The log is flushed and closed first, and the host is closed only if Init opened one.
      CloseDebugFile();
      if (svcdebug != null)
        svcdebug.Close();
    }
    ///////////////////////////////////////////////////////

    #region CentralSendMethod

    /// <summary> 
    /// returns true if the debug level set is satisfied
    /// </summary> 
    private static bool DoDebug(int setlevel, DebugLevel requestlevel)
    {
      // Levels are bit masks, and a message passes when its level shares any bit with the set
      // mask. For example, mask 6 (bits 2 and 4) passes a level of value 4 but not one of value 1,
      // and mask 0 passes nothing.
      return (((int)requestlevel & setlevel) != 0);
    }

    private static void Write(DebugLevel dblevel, string msg)
    {
      DateTime now = DateTime.Now;
      // One lock covers all three sinks, so lines from concurrent threads reach each sink whole
      // and in the same order.
      lock (statusLock)
      {
        // Iterating a copy lets a failed callback be removed from the live list inside the loop.
        DebugSockCallback[] cbArray = callbacks.ToArray();
        foreach (DebugSockCallback cb in cbArray) // if some socket had a comm error
        {
          if (DoDebug(cb.dbglevel, dblevel))  // multicast active sockets
          {
            // For example, thread 12 at 9:05:03.007 gives "09:05:03:007 [0012] msg".
            string data = String.Format("{0}:{1}:{2}:{3} [{4:D4}] {5}",
                     now.Hour.ToString("D2"),
                     now.Minute.ToString("D2"),
                     now.Second.ToString("D2"),
                     now.Millisecond.ToString("D3"),
                     Thread.CurrentThread.ManagedThreadId, msg);
            try
            {
              cb.callback.DebugStream(data);
            }
            catch
            {
              // A listener whose call throws is dropped until it calls SetDebugMode again.
              callbacks.Remove(cb);
            }
          }
        }
        if (_stream != null && DoDebug(filelevel, dblevel))  // log active
        {
          // Tab-separated to match the header written by OpenDebugFile: date, time, thread,
          // numeric level, message.
          string data = String.Format("{0}-{1}-{2}\t{3}:{4}:{5}:{6}\t{7:D4}\t{8}\t{9}",
                    now.Year, now.Month.ToString("D2"),
                    now.Day.ToString("D2"),
                    now.Hour.ToString("D2"),
                    now.Minute.ToString("D2"),
                    now.Second.ToString("D2"),
                    now.Millisecond.ToString("D3"),
                    Thread.CurrentThread.ManagedThreadId, (int)dblevel, msg);
          try
          {
            _stream.WriteLine(data);
          }
          catch
          {
            // After a failed write the writer is disposed and cleared, so later messages skip the
            // file until file logging is switched on again.
            try
            {
              _stream.Flush();
              _stream.Close();
              _stream.Dispose();
            }
            catch
            {
              // Catch Exceptions(and ignore them), prevent StreamWriter from continuing to try and write after it has failed
            }
            _stream = null;
          }

        }
        if (_console && DoDebug(conlevel, dblevel))  // console active
        {
          string data = String.Format("{0}:{1}:{2}:{3} [{4:D4}] {5}",
                    now.Hour.ToString("D2"),
                    now.Minute.ToString("D2"),
                    now.Second.ToString("D2"),
                    now.Millisecond.ToString("D3"),
                    Thread.CurrentThread.ManagedThreadId, msg);
          if (_consoleevent)
          {
            // With event mode on and no subscriber, console lines are dropped.
            if (ConsoleDebugMessageEvent != null)
              ConsoleDebugMessageEvent(data);
          }
          else
            Console.WriteLine(data);
        }
      }
    }

    #endregion

    ///////////////////////////////////////////////////////
    #region PublicAccessMethods


    /// <summary> 
    /// easy setter for apps that don't allow remote signals
    /// </summary> 
    public static void SetDebugLevel(DebugLevelMode mode, int level)
    {
      switch (mode)
      {
        case DebugLevelMode.Console:
          // Any non-zero console mask turns console output on, and 0 turns it off.
          conlevel = level;
          _console = conlevel != 0;
          break;
        case DebugLevelMode.File:
          filelevel = level;
          // File level 0 closes the log. Any other value reopens it through OpenDebugFile, which
          // overwrites this process's existing file.
          if (filelevel == 0)
            CloseDebugFile();
          else
            OpenDebugFile();
          break;
        case DebugLevelMode.Socket:
          // See overload below
          break;
      }
    }

    /// <summary> 
    /// Sends data to the debug window.  OPENs COM to all registered callbacks
    /// external access via net.tcp debug service
    /// </summary> 
    public static void SetDebugLevel(IComDebugCallback callback, int level)
    {
      DebugSockCallback tcb = null;
      lock (statusLock)
      {
        // Listeners are matched by reference, so a repeat request from the same channel updates
        // its entry instead of adding a second.
        foreach (DebugSockCallback cb in callbacks)
        {
          if (cb.callback == callback)
          {
            tcb = cb;
            break;
          }
        }
        if (tcb == null)
        {
          DebugSockCallback cb = new DebugSockCallback();
          cb.callback = callback;
          cb.dbglevel = level;
          callbacks.Add(cb);
          tcb = cb;
        }
        else
          tcb.dbglevel = level;

        // Level 0 unregisters the listener just found or added.
        if (level == 0)
          callbacks.Remove(tcb);

        // A listener at exactly the Install level gets the remembered Label2 text at once, so a
        // tray that connects late still shows it.
        if (level == (int)DebugLevel.Install && !string.IsNullOrWhiteSpace(lastlable2string))
          SendInstallData(DebugTrayType.Label2, lastlable2string);
      }
      // The Socket case of the other overload stores nothing, and per-listener levels live only in
      // the list above.
      SetDebugLevel(DebugLevelMode.Socket, level);
    }

    public static void SetFileValues(int size, int count)
    {
      filesize = size;
      filecount = count;
    }

    /// <summary> 
    /// Most common method usage
    /// </summary> 
    public static void WriteDbg(DebugLevel level, string msg)
    {
      if (level == DebugLevel.Error)
        msg = "ERROR: " + msg;
      Write(level, msg);
    }
    public static void WriteDbg(Exception e)
    {
      // Line breaks are removed so each exception stays on one log line, and the stack trace is
      // appended as is.
      string msg = e.Message.Replace("\r", "");
      msg = msg.Replace("\n", "");
      WriteDbg(DebugLevel.Error, msg + " >>" + e.StackTrace);
      // Each inner exception down the chain is logged as its own Error entry.
      if (e.InnerException != null)
        WriteDbg(e.InnerException);
    }
    public static void WriteDbg(string message, Exception e)
    {
      string msg = e.Message.Replace("\r", "");
      msg = msg.Replace("\n", "");
      WriteDbg(DebugLevel.Error, $"{message} >> {msg} >> {e.StackTrace}");
      if (e.InnerException != null)
        WriteDbg(e.InnerException);
    }
    /// <summary>
    /// Set before the file is opened, so it holds the intended path even when opening fails.
    /// </summary>
    public static string LastFilePath { get; set; }

    private static void CloseDebugFile()
    {
      if (_stream == null)
        return;
      _stream.Flush();
      _stream.Close();
      _stream.Dispose();
      _stream = null;
    }
    public static void OpenDebugFile()
    {
      // Named from the app domain and process id, so each process writes its own file, and
      // reopening in the same process overwrites it.
      string path = Path.Combine(_logDirectory, $"{AppDomain.CurrentDomain.FriendlyName}-{Process.GetCurrentProcess().Id}.txt");
      LastFilePath = path;
      try
      {
        //remove old files  10 days         
        CloseDebugFile();
        var dir = new DirectoryInfo(_logDirectory);
        FileInfo[] files = dir.GetFiles();
        // Pruning happens only when the folder holds more than 50 files. Then every file created
        // over 10 days ago is deleted, whichever process wrote it.
        if (50 < files.Length)
        {
          files.Where(f => f.CreationTime < DateTime.Now.AddDays(-10) ).ToList().ForEach(f => f.Delete());
        }
      }
      catch (Exception e)
      {
        // The stream was closed above, so these errors reach only the console and remote
        // listeners.
        WriteDbg(DebugLevel.Error, "Failed to clear log files");
        WriteDbg(e);
      }
      try
      {

        _stream = new StreamWriter(path);
        // AutoFlush puts every line on disk as it is written, so the file stays current if the
        // process ends abruptly.
        _stream.AutoFlush = true;
        _stream.WriteLine("Date\tTime\tThread\tLevel\tMessage\tFunction\tLine");

      }
      catch (Exception e)
      {
        WriteDbg(DebugLevel.Error, "Failed to create Debug file: " + path);
        WriteDbg(e);
      }
    }
    private static string _logDirectory;

    /// <summary> 
    /// Sometimes projects defy the norm, by calling this method after the user is finished we have a spot to look at the messages
    /// </summary> 
    public static void SendInstallData(DebugTrayType type, string data)
    {
      // Label2 text is kept for replay even when no listener is registered.
      if(type == DebugTrayType.Label2)
      {
        lastlable2string = data;
      }      
      DebugSockCallback[] cbArray;
      // Only the copy is taken under the lock. Listener calls run outside it, so a slow listener
      // does not hold up Write.
      lock (statusLock)
        cbArray = callbacks.ToArray();
      foreach (DebugSockCallback cb in cbArray) // if some socket had a comm error
      {
        // Exact equality, not the bit test Write uses, so only listeners set to precisely the
        // Install level get tray data.
        if(cb.dbglevel == (int)DebugLevel.Install) 
        {
          try
          {
            cb.callback.InstallData(type, data);
          }
          catch
          {
            // A failed listener is removed under the lock, as in Write.
            lock (statusLock)
              callbacks.Remove(cb);
          }
        }
      }
    }
    #endregion
    ///////////////////////////////////////////////////////
    #region EventHandlingMethods

    private static void debugservice_OnDebugMode(IComDebugCallback callback, int level)
    {
      WriteDbg(DebugLevel.Detail, $"Debug Stream Request, level {level}");
      // The callback is the requesting client's own channel, so each remote client controls only
      // its own stream level.
      SetDebugLevel(callback, level);
    }

    private static void debugservice_OnDebugFileLevel(int level)
    {
      WriteDbg(DebugLevel.Detail, $"Debug File Level Request, level {level}");
      // Re-applies the current size and count before reopening the file at the requested level.
      SetFileValues(filesize, filecount);
      SetDebugLevel(DebugLevelMode.File, level);
    }
  }
  #endregion
}

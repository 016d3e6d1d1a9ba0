/*
 * Server side of the debug channel, hosted as one shared instance. A remote request to set a
 * stream level or a file level is raised as an event for SODebug to act on, and nothing happens
 * while no handler subscribes. Dispose holds no resources.
 */
using System;
using System.ServiceModel;

namespace MelriVik.GoCurrent.Common
{
  /// <summary>
  /// debug service implementation and event handling
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class ComDebugService : IComDebugService, IDisposable
  {
    public delegate void DebugModeEventHandler(IComDebugCallback callback, int level);
    public delegate void DebugFileLevelEventHandler(int level);
    public event DebugModeEventHandler OnDebugMode;
    public event DebugFileLevelEventHandler OnDebugFileLevel;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    public void SetDebugMode(int level)
    {
      // The caller's callback channel is read from the current operation context, so this works
      // only inside a WCF call. It is passed on so the handler can register that exact client.
      var callback = OperationContext.Current.GetCallbackChannel<IComDebugCallback>();
      if (OnDebugMode != null)
        OnDebugMode(callback, level);
    }
    public void SetFileDebugLevel(int level)
    {
      if (OnDebugFileLevel != null)
        OnDebugFileLevel(level);
    }
  }
}

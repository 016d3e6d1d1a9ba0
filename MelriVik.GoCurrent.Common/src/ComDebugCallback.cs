/*
 * Receives calls on the client side of the debug duplex channel. Each DebugStream or InstallData
 * call is passed to its matching event, and the call is dropped when nothing subscribes.
 */
namespace MelriVik.GoCurrent.Common
{
  public class ComDebugCallback : IComDebugCallback
  {
    public delegate void DebugDataEventHandler(string debugdata);
    public delegate void InstallDataEventHandler(DebugTrayType type, string data);
    public event DebugDataEventHandler OnDebugData;
    public event InstallDataEventHandler OnInstallData;

    public void DebugStream(string debugdata)
    {
      if (OnDebugData != null)
        OnDebugData(debugdata);
    }
    public void InstallData(DebugTrayType type, string data)
    {
      if (OnInstallData != null)
        OnInstallData(type, data);
    }
  }
}

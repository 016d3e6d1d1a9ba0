namespace MelriVik.GoCurrent.Common
{
  /// <summary> 
  /// collects callback per socket/user that wants debug info
  /// </summary> 
  internal class DebugSockCallback
  {
    public IComDebugCallback callback = null;
    /// <summary>
    /// Bit mask tested against DebugLevel. -1 passes every level and also selects install data.
    /// </summary>
    public int dbglevel = 0;
  }
}

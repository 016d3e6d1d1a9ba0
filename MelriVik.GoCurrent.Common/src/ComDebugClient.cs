/*
 * Duplex client for the debug service. Both level setters forward unchanged over the channel,
 * while incoming calls go to the InstanceContext passed in.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelriVik.GoCurrent.Common
{
  /// <summary>
  /// Single concurrency and no synchronization context mean callbacks run one at a time on WCF
  /// threads, not on a UI thread.
  /// </summary>
  [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
  public class ComDebugClient : DuplexClientBase<IComDebugService>, IComDebugService
  {
    public ComDebugClient(InstanceContext instanceContext, Binding binding, EndpointAddress address)
            : base(instanceContext, binding, address) { }

    public void SetDebugMode(int level)
    {
            Channel.SetDebugMode(level);
    }

    public void SetFileDebugLevel(int level)
    {
            Channel.SetFileDebugLevel(level);
    }
  }
}

/*
 * Looks up servers by GUID to report whether each supports WCF and to supply wrapped channels to
 * it; the cache is disposable.
 */
using System;
using MelriVik.GoCurrent.Common.Clients;

namespace MelriVik.GoCurrent.Common.Servers
{
    public interface IWcfConnectionCache : IDisposable
    {
        bool IsWcfSupported(Guid serverGuid);

        IChannelWrapper<TContract> GetChannel<TContract>(Guid serverGuid) where TContract : class;
    }
}

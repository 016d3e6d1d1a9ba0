/*
 * Extends a connection provider with disposal and with a method that returns a wrapped channel of
 * any contract type for a given server instance.
 */
using System;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces
{
    public interface IWcfConnectionProvider : IConnectionProvider, IDisposable
    {
        IChannelWrapper<TContract> GetChannel<TContract>(IWcfServerInstance serverInstance)
            where TContract : class;
    }
}

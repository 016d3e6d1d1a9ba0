/*
 * Keeps one channel wrapper per contract type for a single server. Each wrapper is created on
 * first request through ContractDetailsFactory with the headers given at construction and is
 * reused afterwards. GetChannel ignores its serverGuid argument and always targets the
 * constructor's server instance. Dispose disposes every cached wrapper once; later calls to it do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.ClientsNew;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers
{
    public class SingleConnectionCache : IWcfConnectionCache, IDisposable
    {
        private readonly IWcfServerInstance _serverInstance;

        /// <summary>
        /// Keyed by contract type; values are stored as object and cast back to IChannelWrapper of
        /// that contract in GetChannel.
        /// </summary>
        private readonly Dictionary<Type, object> _channels = new Dictionary<Type, object>();

        private readonly Dictionary<string, string> _headers;
        private readonly ContractDetailsFactory _contractDetailsFactory;

        public SingleConnectionCache(IWcfServerInstance serverInstance, ContractDetailsFactory contractDetailsFactory, Dictionary<string, string> headers)
        {
            _serverInstance = serverInstance;
            _headers = headers;
            _contractDetailsFactory = contractDetailsFactory;
        }

        #region IDisposable Support

        private bool _disposed = false; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Each cached value is cast to IDisposable, so every wrapper the factory returns
                // has to implement it, or Dispose throws InvalidCastException.
                foreach (var type in _channels.Keys)
                {
                    ((IDisposable)_channels[type]).Dispose();
                }
            }

            _disposed = true;
        }
        #endregion

        public bool IsWcfSupported(Guid serverGuid)
        {
            throw new NotImplementedException();
        }

        public IChannelWrapper<TContract> GetChannel<TContract>(Guid serverGuid) where TContract : class
        {
            var t = typeof(TContract);
            // A second request for the same contract returns the same wrapper, so all callers
            // share one channel per contract until Dispose.
            if (!_channels.ContainsKey(t))
            {
                _channels[t] = _contractDetailsFactory.Create<TContract>(_serverInstance, new ClientCreationOptions
                {
                    Headers = _headers
                });
            }

            return (IChannelWrapper<TContract>)_channels[t];
        }
    }
}

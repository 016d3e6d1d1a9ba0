/*
 * Caches one channel wrapper per server endpoint and contract type. Each wrapper is created lazily
 * through the contract details factory with the provider's shared headers. Endpoints are keyed by
 * lowercased host, port, identity and SSL flag, so server instances with equal values share
 * wrappers. Lookup and creation run under a lock, and disposing the provider disposes every cached
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.ClientsNew;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Providers
{
    /// <summary>
    ///     WCF connection provider. Creates necessary WCF channels for connections and holds them for the lifetime
    ///     of the providers object.
    /// </summary>
    public class WcfConnectionProvider : IWcfConnectionProvider
    {
        private readonly ContractDetailsFactory _contractDetailsFactory;
        private readonly Dictionary<string, string> _headers;

        /// <summary>
        /// The outer key is the endpoint string from GetAsKey, and the inner key is the contract
        /// type. Values are stored as object because each entry has a different generic wrapper
        /// type; GetChannel casts them back.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Type, object>> _channels = new Dictionary<string, Dictionary<Type, object>>();
        private readonly object _lock = new object();
        private bool _disposed = false;
        public bool IsDisposable { get; } = true;
        public DateTimeOffset TokenExpires {get;set;}

        /// <param name="contractDetailsFactory">Contract factory</param>
        /// <param name="headers">WCF headers</param>
        public WcfConnectionProvider(ContractDetailsFactory contractDetailsFactory, Dictionary<string, string> headers)
        {
            _contractDetailsFactory = contractDetailsFactory;
            _headers = headers;
        }

        public static IEnumerable<IWcfServerInstance> GetWcfServerInstances(IEnumerable<IServerInstance> servers)
        {
            return servers.Where(IsWcfSupported);
        }

        /// <summary>
        /// Null gives false.
        /// </summary>
        public static bool IsWcfSupported(IServerInstance serverInstance)
        {
            // A host that is only whitespace is not empty, so it still counts as supported.
            return serverInstance != null && !string.IsNullOrEmpty(serverInstance.Host);
        }

        public IChannelWrapper<TContract> GetChannel<TContract>(IWcfServerInstance serverInstance)
            where TContract : class
        {
            string key = GetAsKey(serverInstance);
            Type type = typeof(TContract);

            lock (_lock)
            {
                if (!_channels.ContainsKey(key))
                {
                    _channels[key] = new Dictionary<Type, object>();
                }

                if (!_channels[key].ContainsKey(type))
                {
                    // A wrapper is created only on the first request for this endpoint and type.
                    // If Create throws, nothing is stored and the next call tries again.
                    _channels[key][type] = _contractDetailsFactory.Create<TContract>(serverInstance, new ClientCreationOptions {Headers = _headers});
                }

                // The cast cannot fail, because each entry was stored under exactly the type it is
                // read back with.
                return (IChannelWrapper<TContract>) _channels[key][type];
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Cached wrappers are disposed, but the dictionaries are not cleared.
                foreach (string key in _channels.Keys)
                {
                    foreach (Type type in _channels[key].Keys)
                    {
                        ((IDisposable) _channels[key][type]).Dispose();
                    }
                }
            }

            // Set after disposal, so a second Dispose call returns early and does not dispose the
            // wrappers twice.
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsServerSupported(IServerInstance serverInstance)
        {
            return IsWcfSupported(serverInstance);
        }

        private static string GetAsKey(IWcfServerInstance serverInstance)
        {
            // Example: host "Srv01", port 8080 and UseSsl true give "srv01:8080-<identity>-True".
            // Only the host is lowercased, so the identity part still compares case-sensitively.
            return $"{serverInstance.Host.ToLower()}:{serverInstance.Port}-{serverInstance.Identity}-{serverInstance.UseSsl}";
        }
    }
}

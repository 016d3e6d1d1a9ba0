using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.ConnectionBucket
{
    /// <summary>
    /// The connection providers (WCF channels, REST clients) used by one piece of work; disposing
    /// the bucket disposes the providers that say they may be disposed.
    /// </summary>
    public class ConnectionBucket : IDisposable
    {
        private readonly List<IConnectionProvider> _providers;

        public ConnectionBucket(IEnumerable<IConnectionProvider> providers)
        {
            _providers = providers.ToList();
        }

        /// <summary>
        /// The first provider of the given kind; throws when the bucket holds none.
        /// </summary>
        public TProvider GetProvider<TProvider>() where TProvider : IConnectionProvider
        {
            var provider = _providers.OfType<TProvider>().FirstOrDefault();
            if (provider == null)
            {
                throw new InvalidOperationException($"No connection provider of type \"{typeof(TProvider).Name}\" is available.");
            }

            return provider;
        }

        public void Dispose()
        {
            foreach (var provider in _providers.Where(p => p.IsDisposable))
            {
                provider.Dispose();
            }
        }
    }
}

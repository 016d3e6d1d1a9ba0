using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

using System.Net.Http;

namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces {
    /// <summary>
    /// Keeps client factories per contract type and builds a contract client for a server entry
    /// through a matching factory.
    /// </summary>
    public interface IClientsProviderService {
        /// <summary>
        /// Registers the client factory.
        /// </summary>
        /// <typeparam name="TContract"></typeparam>
        /// <param name="factory">The factory.</param>
        void RegisterClientFactory<TContract>(IServerContractFactory<TContract> factory)
            where TContract : IServerBaseContract;

        /// <summary>
        /// Gets the specified database instance.
        /// </summary>
        /// <typeparam name="TContract"></typeparam>
        /// <param name="serverInstance"></param>
        /// <param name="connectionBucket"></param>
        /// <returns>TContractInterface</returns>
        TContract Get<TContract>(IServerInstance serverInstance, ConnectionBucket.ConnectionBucket connectionBucket)
            where TContract : class, IServerBaseContract;
    }
}

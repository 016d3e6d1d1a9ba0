using MelriVik.GoCurrent.Common.Servers.Interfaces;
using System;
using System.Net.Http;

namespace MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces
{
    /// <summary>
    /// Non-generic version of IConnectionProvider.
    /// </summary>
    public interface IConnectionProvider : IDisposable
    {
        /// <summary>
        /// Lets a caller pick, from several providers, the one that can serve a given server entry.
        /// </summary>
        bool IsServerSupported(IServerInstance serverInstance);

        /// <summary>
        /// Tells the owner whether it should dispose this provider, since the interface extends
        /// IDisposable.
        /// </summary>
        bool IsDisposable { get; }
    }

    /// <summary>
    /// Interface which defines common methods for rest connection provider.
    /// </summary>
    public interface IRestConnectionProvider : IConnectionProvider
    {
        /// <summary>
        /// Gets a http client, either new or existing.
        /// </summary>
        /// <param name="serverInstance">Server instance.</param>
        /// <returns>A http client.</returns>
        HttpClient GetHttpClient(IRestServerInstance serverInstance);

        /// <summary>
        /// Add JWT into http client to connect to server
        /// </summary>
        /// <param name="serverInstance">Server instance.</param>
        /// <param name="token">JWT token</param>
        void AddToken(IRestServerInstance serverInstance, string token);
    }
}

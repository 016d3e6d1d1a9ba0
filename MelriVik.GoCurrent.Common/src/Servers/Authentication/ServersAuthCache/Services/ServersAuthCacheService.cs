using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;

namespace MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services
{
    /// <summary>
    /// What this process knows about signing in to each server: whether the server asks for it
    /// and the access token got from it. Saved credentials live in PatCredentialsRepository.
    /// </summary>
    public class ServersAuthCacheService
    {
        private readonly ConcurrentDictionary<Guid, bool> _requiresAuthentication = new ConcurrentDictionary<Guid, bool>();
        private readonly ConcurrentDictionary<Guid, KeyValuePair<string, DateTimeOffset?>> _tokens = new ConcurrentDictionary<Guid, KeyValuePair<string, DateTimeOffset?>>();

        public ServersAuthCacheService(IPatCredentialsRepository patCredentialsRepository)
        {
            PatCredentialsRepository = patCredentialsRepository;
        }

        public IPatCredentialsRepository PatCredentialsRepository { get; }

        /// <summary>
        /// Records a server and how clients sign in to it; any type other than None means it asks
        /// for authentication.
        /// </summary>
        public void AddServer(Guid serverId, IEnumerable<AuthenticationTypeEnum> authenticationTypes)
        {
            _requiresAuthentication[serverId] = authenticationTypes?.Any(t => t != AuthenticationTypeEnum.None) ?? false;
        }

        public bool ContainsServer(Guid serverId) => _requiresAuthentication.ContainsKey(serverId);

        public bool RequiresAuthentication(Guid serverId) =>
            _requiresAuthentication.TryGetValue(serverId, out var requires) && requires;

        public void SetToken(Guid serverId, string token, DateTimeOffset? expires)
        {
            _tokens[serverId] = new KeyValuePair<string, DateTimeOffset?>(token, expires);
        }

        /// <summary>
        /// The token got from the server; null when there is none or it has expired.
        /// </summary>
        public string GetToken(Guid serverId)
        {
            if (!_tokens.TryGetValue(serverId, out var token) || token.Value <= DateTimeOffset.UtcNow)
            {
                return null;
            }

            return token.Key;
        }

        public bool IsAuthenticated(Guid serverId) => GetToken(serverId) != null;

        public bool IsLoggedIn(Guid serverId) => GetToken(serverId) != null;

        public void Logout(Guid serverId)
        {
            _tokens.TryRemove(serverId, out _);
        }
    }
}

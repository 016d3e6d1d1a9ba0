/*
 * Serves package version candidates from one or more source lists keyed by server Guid.
 * GetCandidates walks the servers in priority order, the caller's preferred servers first and then
 * the configured ones. It yields the versions the VersionQuery ranks from the first server that
 * has any match, and records that server in LastServer. GetPrioritizedServers builds this order
 * without repeats, in a Guid form and an IServerInstance form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class SourceListAdapter : IPackageAdapter<PackageVersion>, IPackageAdapter
    {
        private readonly Dictionary<Guid, SourceList> _sourceListDict;
        private readonly Guid[] _prioritizedServers;
        public SourceListAdapter(SourceList sourceList)
        {
            // A single list is stored under Guid.Empty, which is also the only prioritized server,
            // so every lookup reaches it.
            _sourceListDict = new Dictionary<Guid, SourceList> { { Guid.Empty, sourceList } };
            _prioritizedServers = new[] { Guid.Empty };
        }
        public SourceListAdapter(List<KeyValuePair<Guid, SourceList>> sourceListDict)
        {
            _sourceListDict = sourceListDict.ToDictionary(s=>s.Key, s=>s.Value);
            // The order of the pairs becomes the search priority. ToDictionary throws if two pairs
            // share a Guid.
            _prioritizedServers = sourceListDict.Select(s=>s.Key).ToArray();
        }

        /// <summary>
        /// This is a lazy iterator, so the null check and the reset of LastServer run only when
        /// enumeration starts, not when the method is called. LastServer stays null if no server
        /// yields a match.
        /// </summary>
        public IEnumerable<PackageVersion> GetCandidates(Guid[] servers, string packageId, VersionQuery versionQuery)
        {
            if (versionQuery == null)
            {
                throw new ArgumentException("Version query cannot be null (package id: " + packageId + ")");
            }
            LastServer = null;
            foreach (var server in GetPrioritizedServers(servers, _prioritizedServers))
            {
                if (_sourceListDict.ContainsKey(server) && _sourceListDict[server].Packages.ContainsKey(packageId))
                {
                    bool found = false;
                    foreach (var result in versionQuery.GetByPriority(_sourceListDict[server].Packages[packageId], version => version.GetVersion()))
                    {
                        found = true;
                        LastServer = server;
                        yield return result;
                    }
                    // The search stops at the first server that yields anything, so lower-priority
                    // servers are never consulted, even for versions the first server lacks.
                    if (found)
                    {
                        break;
                    }
                }
            }
        }

        public Guid? LastServer
        { get; set; }

        /// <summary>
        /// Non-generic callers get the same lazy sequence, typed as IPackageVersion.
        /// </summary>
        IEnumerable<IPackageVersion> IPackageAdapter.GetCandidates(Guid[] servers, string packageId, VersionQuery versionQuery)
        {
            return GetCandidates(servers, packageId, versionQuery);
        }

        /// <summary>
        /// Get a sequence of servers to search in order for a package within.
        /// </summary>
        /// <param name="preferredServers">A sequence of servers that take precedence over everything else.</param>
        /// <param name="prioritizedServers">A sequence of already sorted servers. Select this sequence of servers last.</param>
        /// <returns>A sequence of servers without duplicates.</returns>
        public static IEnumerable<Guid> GetPrioritizedServers(IEnumerable<Guid> preferredServers, IEnumerable<Guid> prioritizedServers)
        {
            // For example, preferred [B] with prioritized [A,B,C] gives B, A, C. Repeats inside
            // preferredServers itself are passed through as given.
            var preferred = new List<Guid>();
            if (preferredServers != null)
            {
                foreach (var s in preferredServers)
                {
                    preferred.Add(s);
                    yield return s;
                }
            }
            if (prioritizedServers == null) yield break;
            foreach (var s in prioritizedServers)
            {
                if (!preferred.Contains(s))
                {
                    yield return s;
                }
            }
        }

        /// <summary>
        /// This matches the Guid overload, but compares servers by their Guid. A null
        /// prioritizedServers is not checked here and throws when enumeration reaches it.
        /// </summary>
        public static IEnumerable<IServerInstance> GetPrioritizedServers(IEnumerable<IServerInstance> preferredServers, IEnumerable<IServerInstance> prioritizedServers)
        {
            var preferred = new List<Guid>();
            if (preferredServers != null)
            {
                foreach (var s in preferredServers)
                {
                    preferred.Add(s.Guid);
                    yield return s;
                }
            }
            foreach (var s in prioritizedServers)
            {
                if (!preferred.Contains(s.Guid))
                {
                    yield return s;
                }
            }
        }
    }
}

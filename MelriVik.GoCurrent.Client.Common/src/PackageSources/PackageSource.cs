/*
 * Keeps one server's source list persisted in a directory and refreshes it from a package-source
 * contract. The SourceListService is created on first use and reused. The server's Url is
 * preferred, then its Host and Port, else the directory alone. UpdateSourceList asks the contract
 * for changes since the stored timestamp and hands them to the service, at most once per five
 * seconds.
 */
using System;
using System.Linq;
using MelriVik.GoCurrent.Common.Helpers;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.PackageSources
{
    public class PackageSource : IPackageSource
    {
        private readonly string _directory;
        private DateTime? _lastSourceListUpdate;
        private SourceListService _sourceListService;

        public PackageSource(IServerInstance serverInstance, string directory)
        {
            ServerInstance = serverInstance;
            _directory = directory;
        }

        public IServerInstance ServerInstance { get; }

        public SourceList GetSourceList()
        {
            return GetSourceListService().GetSourceList();
        }

        /// <summary>
        /// Returns true only when a fetch was made. It returns false for a null client or when the
        /// previous fetch began under five seconds ago. The time is recorded before fetching, so a
        /// call that throws still holds off retries. With no stored list, null timestamp and server
        /// guid are passed.
        /// </summary>
        public bool UpdateSourceList(IPackageSourceContract packageSourceClient)
        {
            if (packageSourceClient == null)
            {
                return false;
            }

            if (!ShouldUpdateServer())
            {
                return false;
            }

            _lastSourceListUpdate = DateTime.UtcNow;
            var sourceListService = GetSourceListService();
            var sourceList = sourceListService.GetSourceList();
            var timestamp = sourceList?.GetTimestampWithBreakingProtection();
            var newSourceList = packageSourceClient.GetSourceList(timestamp, sourceList?.ServerGuid);
            sourceListService.Update(newSourceList);

            return true;
        }

        public bool ContainsPackage(string packageId, SemanticVersion version = null)
        {
            return ContainsPackage(GetSourceList(), packageId, version);
        }

        /// <summary>
        /// The id is lowercased, so any casing matches, and a null list yields false. With a
        /// version, some entry's normalized version string must equal the version's normalized
        /// string.
        /// </summary>
        public static bool ContainsPackage(SourceList sourceList, string packageId, SemanticVersion version = null)
        {
            packageId = packageId.ToLower();
            bool contains = sourceList?.Packages.ContainsKey(packageId) == true;
            if (contains && version != null)
            {
                string versionNormalized = version.ToNormalizedString();
                contains = sourceList.Packages[packageId].Any(p => p.NormalizedVersion == versionNormalized);
            }
            return contains;
        }

        private SourceListService GetSourceListService()
        {
            if (_sourceListService == null)
            {
                if (!string.IsNullOrEmpty(ServerInstance?.Url))
                {
                    _sourceListService = new SourceListService(_directory, new Uri(ServerInstance.Url));
                }
                else if (!string.IsNullOrEmpty(ServerInstance?.Host))
                {
                    _sourceListService = new SourceListService(_directory, ServerInstance.Host,
                        ServerInstance.Port);
                }
                else
                {
                    _sourceListService = new SourceListService(_directory);
                }
            }

            return _sourceListService;
        }

        /// <summary>
        /// After an update at t, a call at t+3s still sees t+5s ahead and returns false. A call at
        /// t+6s returns true. With no earlier update it returns true.
        /// </summary>
        private bool ShouldUpdateServer()
        {
            var minTimeBetweenSourceListUpdates = TimeSpan.FromSeconds(5);

            if (_lastSourceListUpdate.HasValue && (_lastSourceListUpdate + minTimeBetweenSourceListUpdates) > DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }
    }
}

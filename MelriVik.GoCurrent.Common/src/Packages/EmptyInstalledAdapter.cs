/*
 * Acts as an installed-package source where nothing is installed. Every lookup answers false, null
 * or an empty sequence, whatever package id or instance name is given, so resolvers see no
 * installed versions and no dependents.
 */
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class EmptyInstalledAdapter : IInstalledAdapter
    {
        public IEnumerable<KeyValuePair<string, VersionQuery>> GetQueriesFromDependents(string packageId, string instanceName, List<KeyValuePair<string, string>> skipFromPackageIds)
        {
            // yield break makes this an iterator, so callers get an empty sequence rather than
            // null.
            yield break;
        }

        public bool IsInstalled(string packageId, string instanceName)
        {
            return false;
        }

        public SemanticVersion GetInstalledVersion(string packageId, string instanceName)
        {
            return null;
        }

        public IInstalledPackage GetInstalledPackage(string packageId, string instanceName)
        {
            return null;
        }

        public IEnumerable<IInstalledPackage> GetInstalledInstance(string instanceName)
        {
            yield break;
        }
    }
}

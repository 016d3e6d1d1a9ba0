using System.Collections.Generic;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Interfaces
{
    /// <summary>
    /// What the resolver asks about installed packages.
    /// </summary>
    public interface IInstalledAdapter
    {
        /// <summary>
        /// Version queries that installed packages put on packageId through their dependencies,
        /// keyed by the id of the installed dependent; dependents listed in skipFromPackageIds
        /// (id, instance) are left out.
        /// </summary>
        IEnumerable<KeyValuePair<string, VersionQuery>> GetQueriesFromDependents(string packageId, string instanceName, List<KeyValuePair<string, string>> skipFromPackageIds);

        bool IsInstalled(string packageId, string instanceName);

        IInstalledPackage GetInstalledPackage(string packageId, string instanceName);

        IEnumerable<IInstalledPackage> GetInstalledInstance(string instanceName);
    }
}

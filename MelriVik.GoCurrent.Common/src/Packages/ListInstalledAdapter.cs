/*
 * Answers installed-package questions from a list of PackageInfo passed in at construction. The
 * list is held by reference, so later changes to it show up in lookups. Each lookup lowercases the
 * requested id and compares it exactly with the stored ids, so entries must hold lowercase ids to
 * be found. No method uses instanceName.
 */
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class ListInstalledAdapter : IInstalledAdapter
    {
        private readonly List<PackageInfo> _packages;

        public ListInstalledAdapter(List<PackageInfo> packages)
        {
            _packages = packages;
        }
        public IEnumerable<KeyValuePair<string,VersionQuery>> GetQueriesFromDependents(string packageId, string instanceName,
            List<KeyValuePair<string, string>> skipFromPackageIds)
        {
            var skipPackages = new string[] {};
            if (skipFromPackageIds != null)
            {
                // Only the keys of the skip pairs are used, and they are compared with installed
                // ids without lowercasing.
                skipPackages = skipFromPackageIds.Select(p => p.Key).ToArray();
            }
            packageId = packageId.ToLower();
            foreach (var installed in _packages.Where(i=> !skipPackages.Contains(i.Id)))
            {
                foreach (var dependency in installed.Dependencies.Where(d => d.PackageId == packageId))
                {
                    // One pair is yielded for each matching dependency, keyed by the dependent's
                    // id, so a package that lists the same dependency twice yields two pairs.
                    yield return new KeyValuePair<string, VersionQuery>(installed.Id, dependency.GetVersionQuery());
                }
            }
        }

        public bool IsInstalled(string packageId, string instanceName)
        {
            packageId = packageId.ToLower();
            return _packages.Any(p => p.Id == packageId);
        }

        public SemanticVersion GetInstalledVersion(string packageId, string instanceName)
        {
            packageId = packageId.ToLower();
            // If the list holds the same id twice, the first match wins; the result is null when
            // none matches.
            return _packages.FirstOrDefault(p => p.Id == packageId)?.GetVersion();
        }

        public IInstalledPackage GetInstalledPackage(string packageId, string instanceName)
        {
            packageId = packageId.ToLower();
            return _packages.FirstOrDefault(p => p.Id == packageId);
        }

        public IEnumerable<IInstalledPackage> GetInstalledInstance(string instanceName)
        {
            return _packages.Where(p => p.Instance);
        }
    }
}

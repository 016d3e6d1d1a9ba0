/*
 * Compares a freshly resolved package set with what is installed and yields one install, update,
 * nothing or remove result per package. Add calls only feed the wrapped resolver, so they must
 * come before Resolve. Resolve runs that resolver once and gathers the installed counterparts of
 * its packages. It then walks the resolved list, consuming matches from a mutable installed list,
 * so whatever is still left in that list at the end is reported as a removal. Results are produced
 * lazily as the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class DependencyResolverWithDiff
    {
        private readonly DependencyResolverWithVariables _newResolver;
        private readonly IInstalledAdapter _installedSource;

        public DependencyResolverWithDiff(IPackageAdapter<IPackageVersion> packageSource, IInstalledAdapter installedSource, ILogger logger = null)
        {
            _newResolver = new DependencyResolverWithVariables(packageSource, installedSource, logger, false);
            this._installedSource = installedSource;
        }

        public void Add(Guid[] servers, string packageId, VersionQuery externalQuery, VersionQuery userQuery, string instanceName)
        {
            _newResolver.Add(servers, packageId, externalQuery, userQuery, instanceName);
        }

        public void Add(Guid[] servers, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, string instanceName)
        {
            _newResolver.Add(servers, packageId, externalQuery, userQuery, instanceName);
        }

        public void Add(PackageQuery packageQuery, VersionQuery externalQuery)
        {
            _newResolver.Add(packageQuery, externalQuery);
        }

        public IEnumerable<DependencyDiffResult> Resolve()
        {
            // The resolution is materialised because both the installed lookup and the diff walk
            // enumerate it.
            var newResolved = _newResolver.Resolve().ToList();

            var installedResolved = GetInstalledPackages(newResolved);

            // The installed sequence is lazy, so ToList runs the lookups and gives PullOut and
            // PullOutInstance a list they can remove items from.
            return Resolve(newResolved.ToList(), installedResolved.ToList());
        }

        private static IEnumerable<DependencyDiffResult> Resolve(List<PackageResolveInfo> newResolved, List<IInstalledPackage> installedResolved)
        {
            // Grouping each instance's packages together lets the "no later package in this
            // instance" check below fire exactly once per instance, after its last package.
            newResolved = ReorderPackages(newResolved);

            for (var idx = 0; idx < newResolved.Count; idx++)
            {
                var node = newResolved[idx];
                // A package that is not an instance package only carries the instance name of the
                // package that pulled it in, so it is matched by id alone.
                var installed = PullOut(installedResolved, node.PackageId, node.IsInstance ? node.InstanceName : null);
                var action = ActionType.Install;
                if (installed != null)
                {
                    // Any difference in version, higher or lower, counts as Update.
                    action = installed.GetVersion() == node.PackageVersion.GetVersion() ? ActionType.Nothing : ActionType.Update;
                }

                yield return new DependencyDiffResult(action, installed, node);

                // Once the last resolved package of an instance is handled, installed packages of
                // that instance left unmatched are removed. Example: resolved A, then B and C in
                // instance X; installed A, B(X) and D(X). A and B match; at C nothing later is in
                // X, so C is installed and D is removed.
                if (!string.IsNullOrWhiteSpace(node.InstanceName) && !ContainsInstance(newResolved, idx + 1, node.InstanceName))
                {
                    foreach (var package in PullOutInstance(installedResolved, node.InstanceName))
                    {
                        yield return new DependencyDiffResult(ActionType.Remove, package, null);
                    }
                }
            }


            // Installed packages matched by no resolved package are removed last.
            foreach (var package in installedResolved)
            {
                yield return new DependencyDiffResult(ActionType.Remove, package, null);
            }
        }

        /// <summary>
        /// Reordering of packages so all instances are one after another
        /// </summary>
        /// <param name="packages">resolved packages</param>
        private static List<PackageResolveInfo> ReorderPackages(List<PackageResolveInfo> packages)
        {
            // Non-instance packages keep their order and come first; instance packages follow,
            // grouped by instance in order of first appearance, keeping their relative order
            // within each group.
            var newList = new List<PackageResolveInfo>();
            var instances = new List<string>();

            foreach (var p in packages)
            {
                if (p.IsInstance && !instances.Contains(p.InstanceName))
                {
                    instances.Add(p.InstanceName);
                }
                else if (!p.IsInstance)
                {
                    newList.Add(p);
                }
            }

            foreach (var instance in instances)
            {
                newList.AddRange(packages.Where(p => p.IsInstance && p.InstanceName == instance));
            }

            return newList;
        }

        /// <summary>
        /// Non-instance packages are looked up one by one; each instance's installed packages are
        /// fetched as a whole once, ordered by Order and then by OrderByDependencies.
        /// </summary>
        private IEnumerable<IInstalledPackage> GetInstalledPackages(List<PackageResolveInfo> resolved)
        {
            var instances = new List<string>();

            foreach (var p in resolved)
            {
                if (p.IsInstance)
                {
                    if (!instances.Contains(p.InstanceName))
                    {
                        instances.Add(p.InstanceName);
                    }
                }
                else
                {
                    var ip = _installedSource.GetInstalledPackage(p.PackageId, p.InstanceName);
                    if (ip != null)
                    {
                        yield return ip;
                    }
                }
            }

            foreach (var instance in instances)
            {
                var ipInstances = _installedSource.GetInstalledInstance(instance).OrderBy(i => i.Order).OrderByDependencies();

                foreach (var ip in ipInstances)
                {
                    yield return ip;
                }
            }
        }

        /// <summary>
        /// Finds the first match, removes it from the list so it can't be matched twice, and
        /// returns it, or null if there is none. Instance names compare case-insensitively here.
        /// </summary>
        private static IInstalledPackage PullOut(List<IInstalledPackage> packages, string packageId, string instanceName)
        {
            Predicate<IInstalledPackage> predicate;

            if (!string.IsNullOrWhiteSpace(instanceName))
            {
                predicate = t => t.Id == packageId && string.Equals(t.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                predicate = t => t.Id == packageId;
            }

            var idx = packages.FindIndex(predicate);

            if (idx >= 0)
            {
                var res = packages[idx];
                packages.RemoveAt(idx);
                return res;
            }

            return null;
        }

        /// <summary>
        /// Indices are collected while yielding and removed in reverse afterwards, so earlier
        /// removals don't shift later indices. The removal runs only once enumeration completes, so
        /// a caller that stops early leaves the list unchanged.
        /// </summary>
        private static IEnumerable<IInstalledPackage> PullOutInstance(List<IInstalledPackage> packages, string instanceName)
        {
            var toRemove = new List<int>();
            var idx = packages.FindIndex(i => i.InstanceName == instanceName);
            while (idx >= 0)
            {
                toRemove.Add(idx);
                
                yield return packages[idx];

                idx = packages.FindIndex(idx + 1, i => i.InstanceName == instanceName);
            }
            toRemove.Reverse();
            foreach (var i in toRemove)
            {
                packages.RemoveAt(i);
            }
        }

        /// <summary>
        /// Looks only from idxFrom onward, so it answers whether any later resolved package still
        /// belongs to the instance.
        /// </summary>
        private static bool ContainsInstance(List<PackageResolveInfo> newResolved, int idxFrom, string instanceName)
        {
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                throw new ArgumentException("Instance name must have a value.");
            }

            for (var idx = idxFrom; idx < newResolved.Count; idx++)
            {
                if (newResolved[idx].InstanceName == instanceName)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// For Remove results NewPackage is null; for Install results InstalledPackage is null.
    /// </summary>
    public class DependencyDiffResult
    {
        public ActionType Action { get; }
        public IInstalledPackage InstalledPackage { get; }
        public PackageResolveInfo NewPackage { get; }

        public DependencyDiffResult(ActionType action, IInstalledPackage installedPackage, PackageResolveInfo newPackage)
        {
            Action = action;
            InstalledPackage = installedPackage;
            NewPackage = newPackage;
        }
    }
}

/*
 * Resolves a set of requested packages and their dependencies into a dependency graph, choosing
 * one version per package and returning the packages in dependency order. The public Add overloads
 * hang each requested package off a root node, and the private recursive Add selects a version,
 * handles substitute packages and walks that version's dependencies. When a version can't be
 * chosen, or a dependent is removed, work is queued in _reAdd or _reCalculate, and ProcessPending
 * replays it. Optional and restrict-only dependencies on packages not yet present wait in
 * _optionalDependencies until that package is added. ResolveWithChecks replays the queues one last
 * time, throwing on failure, before yielding the ordered result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using System.IO;

namespace MelriVik.GoCurrent.Common.Packages
{
    /// <summary>
    /// Holds mutable resolution state across calls, so one instance serves one resolution: call Add
    /// for each requested package, then enumerate one of the Resolve methods.
    /// </summary>
    public class DependencyResolver
    {

        /// <summary>
        /// Key and package id of the root node that every user-requested package is attached to;
        /// ResolveWithChecks skips it in the output.
        /// </summary>
        public const string UserSelectedKey = "$User$Selected";

        /// <summary>
        /// Source of candidate versions; the static SelectVersion falls back to the installed
        /// package when this is null.
        /// </summary>
        private readonly IPackageAdapter<IPackageVersion> _packageSource;
        private readonly IInstalledAdapter _installedSource;
        private readonly ILogger _logger;
        /// <summary>
        /// When true, optional dependencies are added like required ones instead of waiting in
        /// _optionalDependencies.
        /// </summary>
        private readonly bool _alwaysIncludeOptionalDep;
        private readonly DependencyGraph<PackageResolveInfo> _graph = new DependencyGraph<PackageResolveInfo>();
        private readonly Node<PackageResolveInfo> _userSelected;
        /// <summary>
        /// Package id, then instance name ("" when none), then the keys of graph nodes whose
        /// optional or restrict-only dependency on that package is waiting for it to enter the
        /// graph.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<string>>> _optionalDependencies = new Dictionary<string, Dictionary<string, List<string>>>();
        /// <summary>
        /// Package id and instance name ("" for non-instance packages) of every package whose
        /// version has been selected so far; passed to the installed source when gathering
        /// constraints from installed dependents.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _packagesBeingResolved = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Packages whose constraints lost a dependent and must be selected again; filled by the
        /// graph removal callbacks and replayed by ProcessPending.
        /// </summary>
        private readonly List<Recalculate> _reCalculate = new List<Recalculate>();
        /// <summary>
        /// Full argument sets of Add calls that found no version; replayed by ProcessPending, and
        /// on the last-resort pass a failure throws instead of queueing again.
        /// </summary>
        private readonly List<Recalculate> _reAdd = new List<Recalculate>();
        /// <summary>
        /// Maps the key of a substituted package to the id of the package that replaces it, so
        /// later requests for the old id are redirected.
        /// </summary>
        private readonly Dictionary<string, string> _substitutions = new Dictionary<string, string>();
        private readonly bool _noUpdates;

        public DependencyResolver (IPackageAdapter<IPackageVersion> packageSource, IInstalledAdapter installedSource, ILogger logger = null, bool alwaysIncludeOptionalDep = false, bool noUpdates = false)
        {
            _packageSource = packageSource;
            _installedSource = installedSource;
            _logger = logger;
            _alwaysIncludeOptionalDep = alwaysIncludeOptionalDep;
            var payload = new PackageResolveInfo { PackageId = UserSelectedKey };
            // The root has no dependent and no removal callback; the public Add overloads use it
            // as the dependent of user requests.
            _userSelected = _graph.Add(UserSelectedKey, null, payload, null, true);
            _noUpdates = noUpdates;
        }

        /// <summary>
        /// Passing packageId as selectedPackageId marks the requested package as Selected, which
        /// makes SelectVersion allow updates for it; pending queues are drained after every public
        /// Add.
        /// </summary>
        public void Add (Guid[] servers, string packageId, VersionQuery externalQuery, VersionQuery userQuery, string instanceName)
        {
            Add(servers, packageId, new VersionQueryWithVariables(externalQuery), new VersionQueryWithVariables(userQuery), instanceName, _userSelected, packageId);
            ProcessPending();
        }

        public void Add(Guid[] servers, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, string instanceName)
        {
            Add(servers, packageId, externalQuery, userQuery, instanceName, _userSelected, packageId);
            ProcessPending();
        }

        /// <summary>
        /// The user query comes from the PackageQuery itself, and the query object is kept on the
        /// node's payload.
        /// </summary>
        public void Add(PackageQuery packageQuery, VersionQueryWithVariables externalQuery)
        {
            Add(packageQuery.Servers, packageQuery.Id, externalQuery, packageQuery.GetVersionQuery(), packageQuery.InstanceName, _userSelected, packageQuery.Id, packageQuery);
            ProcessPending();
        }

        /// <summary>
        /// Core recursive step: registers a package under a dependent, selects its version, and if
        /// the package is new or its version changed, recursively adds its dependencies with
        /// indentationLevel + 1 for logging. A null userQuery marks an internal dependency add,
        /// which is the only case where substitutions are applied here.
        /// </summary>
        private void Add (Guid[] servers, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, string instanceName, Node<PackageResolveInfo> dependentNode, string selectedPackageId, PackageQuery packageQuery = null, bool restrictive = false, bool lastResort = false, int indentationLevel = 0)
        {
            // A fresh Add supersedes queued work for the same package and instance: every
            // recalculation entry, and any re-add queued for this same dependent.
            ClearFromQueue(_reCalculate, null, packageId, instanceName);
            if (dependentNode != null)
            {
                ClearFromQueue(_reAdd, dependentNode.Payload.PackageId, packageId, instanceName);
            }
            if (userQuery == null)
            {
                packageId = GetSubstitutePackage(packageId, instanceName);
            }
            // Looks up the instance-specific key first and then the plain key, so an existing
            // non-instance node is reused even when an instance name is given.
            var existsResult = Exists(packageId, instanceName);
            bool exists = existsResult.Item1;
            string nodeKey = existsResult.Item2;
            bool changedVersion = false;
            IPackageVersion existingPackageVersion = null;
            PackageResolveInfo resolveInfo;
            Node<PackageResolveInfo> node;
            if (!exists)
            {
                // New nodes get a random temporary key because the final key depends on
                // IsInstance, which is only known after a version is selected; it is renamed
                // below.
                nodeKey = Path.GetRandomFileName();
                resolveInfo = new PackageResolveInfo
                {
                    PackageId = packageId,
                    InstanceName = instanceName,
                    PackageQuery = packageQuery,
                    Servers = servers
                };
                // The callback runs when a node is being removed. With no dependent, the node
                // itself is leaving, so it is dropped from pending optional lists; otherwise the
                // leaving dependent's constraint is removed and the package is queued for
                // recalculation with its instance name only if it is an instance package.
                node = _graph.Add(nodeKey, dependentNode, resolveInfo, (removingConstraintNode, dependentBeingRemovedNode) =>
                {
                    if (dependentBeingRemovedNode == null)
                    {
                        RemoveFromPendingOptionalDependencies(removingConstraintNode.Key);
                        return;
                    }
                    if (removingConstraintNode.Payload.VersionQueryConstraints.ContainsKey(DependencyGraphPackageKey.Create(dependentBeingRemovedNode.Payload.PackageId, dependentBeingRemovedNode.Payload.InstanceName)))
                    {
                        removingConstraintNode.Payload.VersionQueryConstraints.Remove(DependencyGraphPackageKey.Create(dependentBeingRemovedNode.Payload.PackageId, dependentBeingRemovedNode.Payload.InstanceName));
                        _reCalculate.Add(new Recalculate
                        {
                            InstanceName = removingConstraintNode.Payload.IsInstance ? removingConstraintNode.Payload.InstanceName : null,
                            PackageId = removingConstraintNode.Payload.PackageId,
                            Servers = removingConstraintNode.Payload.Servers
                        });
                    }
                }, restrictive);
            }
            else
            {
                node = _graph.GetNode(nodeKey);
                resolveInfo = node.Payload;
                // Re-adding an existing node links the new dependent to it with the same removal
                // callback as for new nodes.
                _graph.Add(nodeKey, dependentNode, resolveInfo, (removingConstraintNode, dependentBeingRemovedNode) =>
                {
                    if (dependentBeingRemovedNode == null)
                    {
                        RemoveFromPendingOptionalDependencies(removingConstraintNode.Key);
                        return;
                    }
                    if (removingConstraintNode.Payload.VersionQueryConstraints.ContainsKey(DependencyGraphPackageKey.Create(dependentBeingRemovedNode.Payload.PackageId, dependentBeingRemovedNode.Payload.InstanceName)))
                    {
                        removingConstraintNode.Payload.VersionQueryConstraints.Remove(DependencyGraphPackageKey.Create(dependentBeingRemovedNode.Payload.PackageId, dependentBeingRemovedNode.Payload.InstanceName));
                        _reCalculate.Add(new Recalculate
                        {
                            InstanceName = removingConstraintNode.Payload.IsInstance ? removingConstraintNode.Payload.InstanceName : null,
                            PackageId = removingConstraintNode.Payload.PackageId,
                            Servers = removingConstraintNode.Payload.Servers
                        });
                    }
                }, restrictive);
                // Kept so the version chosen after adding the new constraints can be compared with
                // the previous one.
                existingPackageVersion = resolveInfo.PackageVersion;
            }
            AddVersionQueries(resolveInfo, externalQuery, userQuery, dependentNode);
            // Selected is sticky: once a node matches the selected package id it stays selected
            // even when later reached through other dependents.
            resolveInfo.Selected = resolveInfo.Selected || resolveInfo.PackageId == selectedPackageId;
            // Updating is allowed for the selected package and for packages whose dependent is
            // itself new or updated or asks to always update its dependencies; otherwise an
            // installed version that satisfies the constraints is kept.
            bool shouldUpdate = resolveInfo.Selected || node.Dependents.Any(d => d.Payload.NewOrUpdated) || node.Dependents.Any(d => d.Payload.PackageVersion?.AlwaysUpdateDependencies ?? false);
            SelectVersion(resolveInfo, instanceName, shouldUpdate, indentationLevel);
            // The instance flag is only known after version selection, so this check must follow
            // SelectVersion.
            if (resolveInfo.IsInstance && string.IsNullOrEmpty(instanceName))
            {
                throw new DependencyResolverException($"Package \"{packageId}\" requires an instance name.");
            }
            if (!exists)
            {
                // A new package with no matching version is queued for a later retry (or throws on
                // the last pass), and the constraint this dependent just added is taken back so it
                // does not affect other attempts.
                if (resolveInfo.PackageVersion == null)
                {
                    NoVersionSelected(resolveInfo, instanceName, packageId, externalQuery, userQuery, dependentNode, selectedPackageId, packageQuery, restrictive, nodeKey, lastResort);
                    UndoVersionQueryFromDependent(resolveInfo, dependentNode);
                    return;
                }
                // The instance name becomes part of the key only for instance packages, so
                // non-instance packages share one node across instances.
                var subPackageKey = PackageHelpers.GetKey(packageId, resolveInfo.IsInstance ? instanceName : null);
                _graph.RenameKey(nodeKey, subPackageKey);
                nodeKey = subPackageKey;
                // A package that has already been replaced by a substitute may not be added
                // itself.
                if (_substitutions.ContainsKey(nodeKey))
                {
                    throw new DependencyResolverException($"Specified package \"{packageId}\" already has a substitute package \"{_substitutions[nodeKey]}\".");
                }
                if (!string.IsNullOrWhiteSpace(resolveInfo.PackageVersion.SubstituteFor))
                {
                    var substituteForKey = PackageHelpers.GetKey(resolveInfo.PackageVersion.SubstituteFor, resolveInfo.IsInstance ? instanceName : null);
                    if (_substitutions.ContainsKey(substituteForKey))
                    {
                        throw new DependencyResolverException($"Specified packages \"{_substitutions[substituteForKey]}\" and \"{packageId}\" are both substitutes for \"{resolveInfo.PackageVersion.SubstituteFor}\".");
                    }
                    // Only non-instance substitutes are checked against what is installed: a
                    // substitute can't be installed beside the package it replaces.
                    if (!resolveInfo.IsInstance)
                    {
                        if (_installedSource.IsInstalled(resolveInfo.PackageVersion.SubstituteFor, resolveInfo.IsInstance ? instanceName : null))
                        {
                            throw new DependencyResolverException($"Can't install package \"{packageId}\", which is a substitute for already installed package \"{resolveInfo.PackageVersion.SubstituteFor}\".");
                        }
                    }
                    _substitutions[substituteForKey] = packageId;
                    // If the substituted package is already in the graph, its constraints move to
                    // the substitute and the graph node is swapped, after which the version is
                    // selected again under the combined constraints.
                    if (_graph.Exists(substituteForKey))
                    {
                        var substitutedPackage = _graph.Get(substituteForKey);
                        if (substitutedPackage.UserVersionQuery != null)
                        {
                            throw new DependencyResolverException($"Both \"{substitutedPackage.PackageId}\" and it's substitute \"{packageId}\" are specified by user.");
                        }
                        foreach (var key in substitutedPackage.VersionQueryConstraints.Keys)
                        {
                            if (resolveInfo.VersionQueryConstraints.ContainsKey(key))
                            {
                                // Each constraint key identifies one dependent, so the same
                                // dependent constraining both packages can't be merged.
                                throw new DependencyResolverException($"Two constraints from same package.");
                            }
                            resolveInfo.VersionQueryConstraints[key] = substitutedPackage.VersionQueryConstraints[key];
                        }
                        _graph.Substitute(substituteForKey, nodeKey);
                        RemoveFromPendingOptionalDependencies(substituteForKey);
                        SelectVersion(resolveInfo, instanceName, shouldUpdate, indentationLevel);
                        // If the merged constraints leave no version, the substitution is dropped
                        // again after queueing the retry.
                        if (resolveInfo.PackageVersion == null)
                        {
                            NoVersionSelected(resolveInfo, instanceName, packageId, externalQuery, userQuery, dependentNode, selectedPackageId, packageQuery, restrictive, nodeKey, lastResort);
                            UndoVersionQueryFromDependent(resolveInfo, dependentNode);
                            _substitutions.Remove(substituteForKey);
                            return;
                        }
                    }
                }
            } else
            {
                // A version counts as changed when one is found where none was before, or when the
                // versions differ; the old version's dependency edges and pending optional entries
                // are then cleared so the new version's dependencies can be added.
                if ((existingPackageVersion == null && resolveInfo.PackageVersion != null) ||
                    (resolveInfo.PackageVersion != null && existingPackageVersion != null && existingPackageVersion.GetVersion() != resolveInfo.PackageVersion.GetVersion()))
                {
                    RemoveFromPendingOptionalDependencies(nodeKey);
                    _graph.RemoveDependencies(nodeKey);
                    changedVersion = true;
                }
            }
            _packagesBeingResolved.Add(new KeyValuePair<string, string>(packageId, resolveInfo.IsInstance ? instanceName : ""));
            // An existing node whose version did not change already has its dependencies in the
            // graph.
            if (exists && !changedVersion)
            {
                return;
            }
            if (resolveInfo.PackageVersion?.Dependencies == null)
            {
                return;
            }
            // With _alwaysIncludeOptionalDep set, optional dependencies are added now like
            // required ones; restrict-only dependencies are never added here.
            var predicate = _alwaysIncludeOptionalDep ? (Func<Dependency, bool>)(d => !d.OnlyRestrictVersion) : (d => !d.Optional && !d.OnlyRestrictVersion);
            foreach (var dep in resolveInfo.PackageVersion.Dependencies.Where (predicate))
            {
                var depPackageId = GetSubstitutePackage(dep.PackageId, instanceName);
                Add(resolveInfo.Servers, depPackageId, VersionQueryWithVariables.Parse(dep.VersionQuery), null, instanceName, node, selectedPackageId, null, false, false, indentationLevel + 1);
            }            
            // Otherwise optional dependencies are added only if their package is already in the
            // graph or installed, and wait in _optionalDependencies if not.
            if (!_alwaysIncludeOptionalDep)
            {
                AddDependenciesAsOptional(resolveInfo.PackageVersion.Dependencies.Where(d => d.Optional), node, instanceName, selectedPackageId, indentationLevel);
            }            
            // Restrict-only, non-optional dependencies follow the same wait-or-add path but as
            // restrictive adds, so they constrain the version without requiring the package.
            AddDependenciesAsOptional(resolveInfo.PackageVersion.Dependencies.Where(d => d.OnlyRestrictVersion && !d.Optional), node, instanceName, selectedPackageId, indentationLevel, true);
            // A newly added package may be what earlier nodes' optional dependencies were waiting
            // for; their constraints are applied now.
            if (!exists && _optionalDependencies.ContainsKey(packageId))
            {
                if (_optionalDependencies[packageId].ContainsKey(instanceName ?? string.Empty))
                {
                    foreach (var depNodeKey in _optionalDependencies[packageId][instanceName ?? string.Empty])
                    {
                        ApplyOptionalDependency(packageId, instanceName, depNodeKey);
                    }
                }
            }
        }

        /// <summary>
        /// Recalculations run first and skip packages no longer in the graph; re-adds run
        /// afterwards, and with lastResort a re-add that still finds no version throws.
        /// </summary>
        private void ProcessPending(bool lastResort = false)
        {
            ProcessPendingQueue(_reCalculate, true);
            ProcessPendingQueue(_reAdd, false, lastResort);
        }

        /// <summary>
        /// Works on a copy and clears the queue first, because each Add call can put new entries
        /// back into the same queue; those are left for the next pass. Entries are deduplicated by
        /// package key plus dependent node key, so one package re-added for two different
        /// dependents runs twice.
        /// </summary>
        private void ProcessPendingQueue(List<Recalculate> reQueue, bool skipIfNotExists, bool lastResort = false)
        {
            var reCalculated = new List<string>();
            if (reQueue == null)
            {
                return;
            }
            var toRecalc = new List<Recalculate>(reQueue);
            reQueue.Clear();
            foreach (var re in toRecalc)
            {
                var packageString = PackageHelpers.GetKey(re.PackageId, re.InstanceName);
                if (re.DependentNode != null)
                {
                    packageString = packageString + "||||" + re.DependentNode.Key;
                }
                if (!reCalculated.Contains(packageString))
                {
                    reCalculated.Add(packageString);
                    if (!skipIfNotExists || _graph.Exists(PackageHelpers.GetKey(re.PackageId, re.InstanceName)))
                    {
                        Add(re.Servers, re.PackageId, re.ExternalQuery, re.UserQuery, re.InstanceName, re.DependentNode, re.SelectedPackageId, re.PackageQuery, re.Restrictive, lastResort);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether a node exists and the key that was found, trying the instance key before
        /// the plain key; when neither exists the plain key is returned.
        /// </summary>
        private Tuple<bool, string> Exists (string packageId, string instanceName)
        {
            var nodeKey = PackageHelpers.GetKey(packageId, instanceName);
            var exists = _graph.Exists(nodeKey);
            if (!exists)
            {
                nodeKey = PackageHelpers.GetKey(packageId, null);
                exists = _graph.Exists(nodeKey);
            }
            return new Tuple<bool, string>(exists, nodeKey);
        }

        /// <summary>
        /// The external query is recorded as a constraint from the dependent node, which is null
        /// for the root's payload-less case; the user query is recorded separately.
        /// </summary>
        private void AddVersionQueries (PackageResolveInfo resolveInfo, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, Node<PackageResolveInfo> dependentNode)
        {
            if (externalQuery?.VersionQuery != null)
            {
                PackageHelpers.AddDependentVersionQuery(resolveInfo, dependentNode?.Payload?.PackageId, dependentNode?.Payload?.InstanceName, externalQuery.VersionQuery);
            }
            if (userQuery?.VersionQuery != null)
            {
                PackageHelpers.AddUserVersionQuery(resolveInfo, userQuery);
            }
        }

        /// <summary>
        /// Removes the constraint recorded for this dependent by AddVersionQueries, used after a
        /// failed selection.
        /// </summary>
        private void UndoVersionQueryFromDependent (PackageResolveInfo resolveInfo, Node<PackageResolveInfo> dependentNode)
        {
            PackageHelpers.UndoDependentVersionQuery(resolveInfo, dependentNode?.Payload?.PackageId, dependentNode?.Payload?.InstanceName);
        }

        /// <summary>
        /// Re-reads the waiting node's dependency entry for this package and adds it under that
        /// node with no servers; it does nothing if the node is gone or no longer depends on the
        /// package.
        /// </summary>
        private void ApplyOptionalDependency (string packageId, string instanceName, string dependentKey)
        {
            var dependentNode = _graph.GetNode(dependentKey);
            var dependent = dependentNode?.Payload?.PackageVersion?.Dependencies.FirstOrDefault(d => d.PackageId == packageId);
            if (dependent == null)
            {
                return;
            }
            Add(new Guid[0], packageId, VersionQueryWithVariables.Parse(dependent.VersionQuery), null, instanceName, dependentNode, "", null, dependent.OnlyRestrictVersion);
        }

        /// <summary>
        /// Returns the substitute for a package, checking the instance-specific key first and then
        /// the plain key; with no substitute the id is returned unchanged.
        /// </summary>
        public string GetSubstitutePackage (string depPackageId, string instanceName)
        {
            var sub = _substitutions.ContainsKey(PackageHelpers.GetKey(depPackageId, instanceName)) ? _substitutions[PackageHelpers.GetKey(depPackageId, instanceName)] : null;
            if (sub == null)
            {
                sub = _substitutions.ContainsKey(PackageHelpers.GetKey(depPackageId, null)) ? _substitutions[PackageHelpers.GetKey(depPackageId, null)] : null;
            }
            return sub != null ? sub : depPackageId;
        }

        /// <summary>
        /// Before the last pass, the whole Add call is queued in _reAdd for a retry. If the
        /// constraints still intersect, the version is missing rather than contradicted and the
        /// node key is reverted as a whole; if they conflict, only this dependent's link is
        /// reverted. On the last pass it throws instead.
        /// </summary>
        public void NoVersionSelected(PackageResolveInfo resolveInfo, string instanceName, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, Node<PackageResolveInfo> dependentNode, string selectedPackageId, PackageQuery packageQuery, bool restrictive, string key, bool lastResort = false)
        {
            var intersection = VersionQuery.Intersection(resolveInfo.VersionQueryConstraintsValues);
            if (!lastResort)
            {
                _reAdd.Add(new Recalculate
                {
                    InstanceName = instanceName,
                    PackageId = packageId,
                    Servers = resolveInfo.Servers,
                    ExternalQuery = externalQuery,
                    UserQuery = userQuery,
                    DependentNode = dependentNode,
                    SelectedPackageId = selectedPackageId,
                    PackageQuery = packageQuery,
                    Restrictive = restrictive
                });
                if (intersection != null)
                {
                    _graph.Revert(key);
                }
                else
                {
                    _graph.RevertDependent(key, dependentNode);
                }
            }
            else
            {
                ThrowNonSelected(resolveInfo);
            }
        }

        /// <summary>
        /// Updates are requested only when the resolver allows updates and this node should update;
        /// results are written back onto the payload.
        /// </summary>
        public void SelectVersion(PackageResolveInfo resolveInfo, string instanceName, bool shouldUpdate, int indentationLevel)
        {
            resolveInfo.PackageVersion = SelectVersion(_packageSource, _installedSource, resolveInfo.Servers, resolveInfo.PackageId, resolveInfo.VersionQueryConstraintsValues, instanceName, out bool newOrUpdated, out bool isInstance, out Guid? sourceGuid, out List<KeyValuePair<string, VersionQuery>> constraintsFromInstalled, !_noUpdates & shouldUpdate, _packagesBeingResolved, _logger, indentationLevel);
            resolveInfo.IsInstance = isInstance;
            resolveInfo.NewOrUpdated = newOrUpdated;
            resolveInfo.ServerSourceGuid = sourceGuid;
            resolveInfo.InstalledVersionQueryConstraints = constraintsFromInstalled;
        }

        /// <summary>
        /// For non-instance packages, constraints from installed dependents (given the packages
        /// being resolved) are added to versionQueries before selection. Instance status is judged
        /// from the first candidate of an empty pre-release query. With no package source the
        /// installed package is returned as it is.
        /// </summary>
        public static IPackageVersion SelectVersion(IPackageAdapter<IPackageVersion> packageSource, IInstalledAdapter installedSource, Guid[] servers, string packageId, List<VersionQuery> versionQueries, string instanceName, out bool newOrUpdated, out bool isInstance, out Guid? sourceGuid, out List<KeyValuePair<string, VersionQuery>> constraintsFromInstalled, bool updateRequest = false, List<KeyValuePair<string, string>> beingResolved = null, ILogger logger = null, int indentationLevel = 0)
        {
            constraintsFromInstalled = new List<KeyValuePair<string, VersionQuery>>();
            var isInstancePackage = packageSource?.GetCandidates(servers, packageId, VersionQuery.EmptyPreReleases).FirstOrDefault()?.Instance ?? false;
            if (!isInstancePackage)
            {
                constraintsFromInstalled = installedSource.GetQueriesFromDependents(packageId, instanceName, beingResolved).ToList();
                versionQueries.AddRange(constraintsFromInstalled.Select(v => v.Value));
            }
            var installedPackage = installedSource.GetInstalledPackage(packageId, instanceName);
            if (packageSource == null)
            {
                newOrUpdated = false;
                isInstance = installedPackage?.Instance ?? false;
                sourceGuid = null;
                return installedPackage;
            }
            return SelectVersion(packageSource, installedPackage, servers, packageId, versionQueries, out newOrUpdated, out isInstance, out sourceGuid, updateRequest, logger, indentationLevel);
        }

        /// <summary>
        /// Picks a version satisfying the intersection of all queries. Example: an installed 1.2.0
        /// under a query satisfied by 1.2.0 is kept unless an update is requested and the query is
        /// aggressive; otherwise the best candidate is taken, but an installed version at or above
        /// it still wins. newOrUpdated is false only when the installed version is returned or the
        /// normalized versions match.
        /// </summary>
        public static T SelectVersion<T> (IPackageAdapter<T> packageSource, T installedVersion, Guid[] servers, string packageId, List<VersionQuery> versionQueries, out bool newOrUpdated, out bool isInstance, out Guid? sourceGuid, bool updateRequest = false, ILogger logger = null, int indentationLevel = 0) where T : class, IPackageVersion
        {
            sourceGuid = null;
            newOrUpdated = true;
            var versionQuery = VersionQuery.Intersection(versionQueries);
            // No intersection means the constraints contradict each other; the queries are logged
            // and no version is returned, but the instance flag is still reported.
            if (versionQuery == null)
            {
                if (logger != null)
                {
                    logger.Warning($"{string.Concat(Enumerable.Repeat("  ", indentationLevel))}Selecting version for {packageId}, but did not find intersection:");
                    foreach (var v in versionQueries)
                    {
                        logger.Warning($"{string.Concat(Enumerable.Repeat("  ", indentationLevel))}  - {v}");
                    }
                }
                isInstance = IsInstance (packageId, packageSource, servers);
                return default(T);
            }
            if (installedVersion != null)
            {
                if (!updateRequest || !versionQuery.Aggressive)
                {
                    if (versionQuery.Satisfies(installedVersion.GetVersion()))
                    {
                        newOrUpdated = false;
                        isInstance = installedVersion.Instance;
                        return installedVersion;
                    }
                }
            }
            var candidate = SelectCandidate(packageSource, servers, packageId, versionQuery, out sourceGuid);
            if (candidate == null)
            {
                isInstance = IsInstance(packageId, packageSource, servers);
                if (logger != null)
                    logger.Debug($"    {string.Concat(Enumerable.Repeat("  ", indentationLevel))}- {packageId}: No version found.");
                return default(T);
            }
            isInstance = candidate.Instance;
            if (installedVersion != null)
            {
                // Example: installed 2.0.0 and candidate 1.5.0 keep 2.0.0, so a candidate never
                // downgrades an installed package.
                if (installedVersion.GetVersion() >= candidate.GetVersion())
                {
                    newOrUpdated = false;
                    isInstance = installedVersion.Instance;
                    if (logger != null)
                        logger.Debug($"    {string.Concat(Enumerable.Repeat("  ", indentationLevel))}- {packageId}: {candidate?.Version ?? "None"} - INSTALLED");
                    return installedVersion;
                }
                newOrUpdated = candidate.GetVersion().ToNormalizedString() != installedVersion.GetVersion().ToNormalizedString();
            }
            if (logger != null)
                logger.Debug($"    {string.Concat(Enumerable.Repeat("  ", indentationLevel))}- {packageId}: {candidate?.Version ?? "None"} - {sourceGuid}");
            return candidate;
        }

        /// <summary>
        /// Judges instance status from the first candidate returned for an empty pre-release query;
        /// false when there is none.
        /// </summary>
        private static bool IsInstance<T>(string packageId, IPackageAdapter<T> packageAdapter, Guid[] servers) where T : class, IPackageVersion
        {
            return packageAdapter.GetCandidates(servers, packageId, VersionQuery.EmptyPreReleases).FirstOrDefault()?.Instance ?? false;
        }

        /// <summary>
        /// Candidates are sorted by version ascending, so SelectLatest takes the highest and
        /// otherwise the lowest match. The server guid is Guid.Empty when the source reports no
        /// last server.
        /// </summary>
        private static T SelectCandidate<T>(IPackageAdapter<T> packageSource, Guid[] servers, string packageId, VersionQuery versionQuery, out Guid? serverGuid) where T : class, IPackageVersion
        {
            var candidates = packageSource.GetCandidates(servers, packageId, versionQuery).ToList();
            serverGuid = packageSource.LastServer ?? Guid.Empty;
            if (candidates.Count == 0)
            {
                return default(T);
            }
            candidates.Sort((x, y) => x.GetVersion().CompareTo(y.GetVersion()));
            if (!versionQuery.SelectLatest)
            {
                return candidates.First();
            }
            else
            {
                return candidates.Last();
            }
        }

        /// <summary>
        /// Removes a node key from every waiting list, used when that node leaves the graph or its
        /// version changes.
        /// </summary>
        private void RemoveFromPendingOptionalDependencies (string nodeKey)
        {
            foreach (var packageKey in _optionalDependencies.Keys)
            {
                foreach (var instanceKey in _optionalDependencies[packageKey].Keys)
                {
                    if (_optionalDependencies[packageKey][instanceKey].Contains(nodeKey))
                    {
                        _optionalDependencies[packageKey][instanceKey].Remove(nodeKey);
                    }
                }
            }
        }

        /// <summary>
        /// A dependency counts as present if its package is in the graph under either key, or
        /// installed; for restrictive adds an installed package counts only when it has no instance
        /// name. Present dependencies are added at once, and absent ones record this node as
        /// waiting.
        /// </summary>
        private void AddDependenciesAsOptional(IEnumerable<Dependency> dependencies, Node<PackageResolveInfo> node, string instanceName, string selectedPackageId, int indentationLevel, bool isRestrictive = false)
        {
            foreach (var dep in dependencies)
            {
                var depPackageId = GetSubstitutePackage(dep.PackageId, instanceName);
                var alreadyExists = (_graph.GetNode(PackageHelpers.GetKey(depPackageId, instanceName)) ??
                    _graph.GetNode(PackageHelpers.GetKey(depPackageId, null))) != null;
                var installed = _installedSource.GetInstalledPackage(depPackageId, instanceName);
                if (installed != null)
                {
                    if (!isRestrictive || string.IsNullOrWhiteSpace(installed.InstanceName))
                    {
                        alreadyExists = true;
                    }
                }
                if (!alreadyExists)
                {
                    if (!_optionalDependencies.ContainsKey(depPackageId))
                    {
                        _optionalDependencies[depPackageId] = new Dictionary<string, List<string>>();
                    }
                    if (!_optionalDependencies[depPackageId].ContainsKey(instanceName ?? string.Empty))
                    {
                        _optionalDependencies[depPackageId][instanceName ?? string.Empty] = new List<string>();
                    }
                    _optionalDependencies[depPackageId][instanceName ?? string.Empty].Add(node.Key);
                }
                else
                {
                    Add(node.Payload.Servers, depPackageId, VersionQueryWithVariables.Parse(dep.VersionQuery), null, instanceName, node, selectedPackageId, null, isRestrictive, false, indentationLevel + 1);
                }
            }
        }

        /// <summary>
        /// Lazy iterator: the final pending pass runs on first enumeration, not when called.
        /// Re-adds still queued after the last pass are only logged; any node left without a
        /// version throws while enumerating.
        /// </summary>
        public IEnumerable<PackageResolveInfo> ResolveWithChecks ()
        {
            ProcessPending(true);
            if (_reAdd.Count > 0)
            {
                _logger?.Warning("Packages not processed:");
                foreach (var re in _reAdd.AsEnumerable())
                {
                    _logger?.Warning($"  - {re.PackageId}");
                }
            }
            foreach (var d in _graph.ResolveDependencyOrder())
            {
                if (d.PackageId == UserSelectedKey)
                {
                    continue;
                }
                if (d.PackageVersion == null)
                {
                    ThrowNonSelected(d);
                }
                yield return d;
            }
        }

        /// <summary>
        /// Projects the checked resolution order onto the selected versions; also lazy.
        /// </summary>
        public IEnumerable<IPackageVersion> Resolve ()
        {
            return ResolveWithChecks().Select(d => d.PackageVersion);
        }

        public IEnumerable<PackageInfo> ResolveAsInfo ()
        {
            foreach (var r in ResolveWithChecks())
            {
                yield return r.ToPackageInfo();
            }
        }

        /// <summary>
        /// Builds the error from dependent and installed constraints. If they still intersect, the
        /// message is replaced to say no version satisfies the combined range; otherwise it lists
        /// the conflicting constraints.
        /// </summary>
        public void ThrowNonSelected(PackageResolveInfo resolveInfo)
        {
            var allConstraints = resolveInfo.VersionQueryConstraintsValues;
            allConstraints.AddRange(resolveInfo.InstalledVersionQueryConstraints.Select(i => i.Value));
            var intersection = VersionQuery.Intersection(allConstraints);
            string message = "Could not determine a version for package \"" + resolveInfo.PackageId + "\" from constraining version queries: " + PackageHelpers.ConstraintsToString(resolveInfo.VersionQueryConstraints) + ".";
            if (resolveInfo.InstalledVersionQueryConstraints.Count > 0)
            {
                message = message + $" Already installed: " + PackageHelpers.ConstraintsToString(resolveInfo.InstalledVersionQueryConstraints);
            }
            if (intersection != null)
            {
                message = $"No version of package \"{resolveInfo.PackageId}\" satisfies range \"{intersection}\".";
            }
            throw new DependencyResolverException(message, resolveInfo.PackageId, resolveInfo.VersionQueryConstraints);
        }

        /// <summary>
        /// Removes entries matching package and instance; with an empty dependentPackageId entries
        /// for any dependent match. Matches are collected first so the list isn't changed while it
        /// is being enumerated.
        /// </summary>
        private static void ClearFromQueue(List<Recalculate> list, string dependentPackageId, string packageId, string instanceName)
        {
            List<Recalculate> toRemove = new List<Recalculate>();
            foreach (var d in list)
            {
                if (d.PackageId == packageId)
                {
                    if ((d.DependentNode != null && d.DependentNode.Payload.PackageId == dependentPackageId) || string.IsNullOrEmpty(dependentPackageId))
                    {
                        if (d.InstanceName == instanceName)
                        {
                            toRemove.Add(d);
                        }
                    }
                }
            }
            foreach (Recalculate r in toRemove)
            {
                list.Remove(r);
            }
        }
    }
}

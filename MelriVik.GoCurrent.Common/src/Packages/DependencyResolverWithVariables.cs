using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Common.Packages
{
    /// <summary>
    /// Dependency resolver that supports version queries with variables.
    /// This wrapper runs the standard dependency resolver multiple times until all version queries are resolved.
    /// </summary>
    public class DependencyResolverWithVariables
    {
        /// <summary>
        /// Resolves packages whose queries need no variables; its results seed the variable cache
        /// for deferred packages.
        /// </summary>
        private readonly DependencyResolver _initialResolver;
        /// <summary>
        /// Receives every package again, with variables filled in, after deferred resolution, so
        /// the final answer comes from one full resolve.
        /// </summary>
        private readonly DependencyResolver _newResolver;
        private readonly IPackageAdapter<IPackageVersion> _packageSource;
        private readonly IInstalledAdapter _installedSource;

        // Store all package adds for later reconstruction
        private readonly List<DeferredPackageAdd> _allPackageAdds = new List<DeferredPackageAdd>();

        // Package adds with variables that need to be resolved later
        private readonly List<DeferredPackageAdd> _deferredPackages = new List<DeferredPackageAdd>();

        /// <summary>
        /// Both resolvers get the same sources and options so the first and second resolves differ
        /// only in the queries they were given.
        /// </summary>
        public DependencyResolverWithVariables(IPackageAdapter<IPackageVersion> packageSource, IInstalledAdapter installedSource, ILogger logger = null, bool includeOptionalDependencies = false)
        {
            _packageSource = packageSource;
            _installedSource = installedSource;
            _initialResolver = new DependencyResolver(packageSource, installedSource, logger, includeOptionalDependencies, false);
            _newResolver = new DependencyResolver(packageSource, installedSource, logger, includeOptionalDependencies, false);
        }

        /// <summary>
        /// Add a package with version queries that may contain variables
        /// </summary>
        public void Add(Guid[] servers, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, string instanceName)
        {
            // Every add is recorded, even ones that go straight to the initial resolver, because
            // the second resolver must be rebuilt from all of them.
            _allPackageAdds.Add(new DeferredPackageAdd
            {
                Servers = servers,
                PackageId = packageId,
                ExternalQuery = externalQuery,
                UserQuery = userQuery,
                InstanceName = instanceName
            });

            // Fully resolved queries (no variables): delegate to initial resolver
            if (externalQuery.IsResolved() && userQuery.IsResolved())
            {
                _initialResolver.Add(servers, packageId, externalQuery, userQuery, instanceName);
                return;
            }

            // At least one query has variables: defer for multi-pass resolution
            var hasVariables = externalQuery.HasVariables() || userQuery.HasVariables();
            // A query that is neither resolved nor carrying variables could not be parsed, so it
            // fails here instead of being deferred forever.
            if (!hasVariables)
                throw new InvalidOperationException("Unable to parse version query for package '" + packageId + "'. External: '" + (externalQuery?.RawVersionQuery ?? "null") + "', User: '" + (userQuery?.RawVersionQuery ?? "null") + "'");

            DeferPackage(servers, packageId, externalQuery, userQuery, instanceName);
        }

        /// <summary>
        /// Add a package with version queries (backward compatible overload)
        /// </summary>
        public void Add(Guid[] servers, string packageId, VersionQuery externalQuery, VersionQuery userQuery, string instanceName)
        {
            // Convert to VersionQueryWithVariables
            var externalQueryWithVars = externalQuery.ToVersionQueryWithVariable();
            var userQueryWithVars = userQuery.ToVersionQueryWithVariable();

            _allPackageAdds.Add(new DeferredPackageAdd
            {
                Servers = servers,
                PackageId = packageId,
                ExternalQuery = externalQueryWithVars,
                UserQuery = userQueryWithVars,
                InstanceName = instanceName
            });

            // Only the converted queries are checked for variables; the original VersionQuery
            // objects are what go to the initial resolver.
            var hasVariables = externalQueryWithVars.HasVariables() || userQueryWithVars.HasVariables();

            if (!hasVariables)
            {
                // No variables, add directly to initial resolver
                _initialResolver.Add(servers, packageId, externalQuery, userQuery, instanceName);
                return;
            }

            // Has variables, defer for later resolution
            DeferPackage(servers, packageId, externalQueryWithVars, userQueryWithVars, instanceName);
        }

        /// <summary>
        /// Add a package with package query (backward compatible overload)
        /// </summary>
        public void Add(PackageQuery packageQuery, VersionQuery externalQuery)
        {
            // A null external query stays null; HasVariables below is then called on null.
            var externalQueryWithVars = externalQuery != null
                ? VersionQueryWithVariables.Parse(externalQuery.ToString())
                : null;

            // Convert to VersionQueryWithVariables for tracking
            var userQueryWithVars = packageQuery.GetVersionQuery();

            _allPackageAdds.Add(new DeferredPackageAdd
            {
                Servers = packageQuery.Servers,
                PackageId = packageQuery.Id,
                ExternalQuery = externalQueryWithVars,
                UserQuery = userQueryWithVars,
                InstanceName = packageQuery.InstanceName,
                PackageQuery = packageQuery
            });

            // Unlike the other overloads, the deferred entry here keeps the PackageQuery, and that
            // later selects the PackageQuery path when re-adding.
            var hasVariables = externalQueryWithVars.HasVariables() || userQueryWithVars.HasVariables();

            if (!hasVariables)
            {
                // No variables, add directly to initial resolver
                _initialResolver.Add(packageQuery, externalQueryWithVars);
                return;
            }

            // Has variables, defer for later resolution
            _deferredPackages.Add(new DeferredPackageAdd
            {
                PackageId = packageQuery.Id,
                InstanceName = packageQuery.InstanceName,
                PackageQuery = packageQuery,
                ExternalQuery = externalQueryWithVars,
                UserQuery = userQueryWithVars
            });
        }

        /// <summary>
        /// Mirrors Resolve but returns package info and does not reject variables on non-instance
        /// packages.
        /// </summary>
        public IEnumerable<PackageInfo> ResolveAsInfo()
        {
            // First, resolve all packages without variables
            var resolvedPackages = _initialResolver.ResolveWithChecks().ToList();

            // With nothing deferred, the initial resolver is resolved a second time for the info
            // view, and the second resolver stays empty.
            if (_deferredPackages.Count == 0)
            {
                // No deferred packages, return initial resolution
                return _initialResolver.ResolveAsInfo().ToList();
            }

            // Build resolve cache from resolved packages
            var resolveCache = resolvedPackages.ToDictionary(x => x.PackageId, x => x.PackageVersion.Version);

            // Resolve deferred packages with multiple passes
            ResolveDeferredPackages(resolveCache);

            // Resolve everything again
            return _newResolver.ResolveAsInfo().ToList();
        }

        public IEnumerable<PackageResolveInfo> Resolve()
        {
            // Check if deferred packages point to non-instance packages
            if (_deferredPackages.Count > 0)
            {
                // Only the first candidate from the source decides whether a package is an
                // instance package; packages with no candidate are not reported.
                var nonInstanceQueries = _deferredPackages
                    .Select(dp => _packageSource.GetCandidates(dp.Servers, dp.PackageId, VersionQuery.EmptyPreReleases).FirstOrDefault())
                    .Where(candidate => candidate != null && !candidate.Instance)
                    .Select(candidate => candidate.Id)
                    .ToList();

                if (nonInstanceQueries.Any())
                {
                    var packages = string.Join(", ", nonInstanceQueries);
                    throw new NotSupportedException($"Variables are only supported for instance packages. Non instance package(s): {packages}");
                }
            }

            // First, resolve all packages without variables
            var resolvedPackages = _initialResolver.ResolveWithChecks().ToList();

            // With nothing deferred, the second resolver is never filled, so results come from the
            // initial resolver alone.
            if (_deferredPackages.Count == 0)
            {
                // No deferred packages, return initial resolution
                return resolvedPackages;
            }

            // Build resolve cache from resolved packages
            var resolveCache = resolvedPackages.ToDictionary(x => x.PackageId, x => x.PackageVersion.Version);

            // Resolve deferred packages with multiple passes
            ResolveDeferredPackages(resolveCache);

            // Resolve everything again
            return _newResolver.ResolveWithChecks().ToList();
        }

        /// <summary>
        /// Fills variables from the cache of chosen versions, adding the version each newly resolved
        /// package selects to the cache so later packages can refer to it. Stops after four passes
        /// or a pass with no progress, then re-adds every package to the second resolver.
        /// </summary>
        private void ResolveDeferredPackages(Dictionary<string, string> resolveCache)
        {
            var passCount = 0;
            var errorsByPackage = new Dictionary<string, List<string>>();

            while (_deferredPackages.Any(x => !x.Resolved))
            {
                var resolvedInPass = false;

                // Try to resolve remaining deferred packages
                foreach (var deferred in _deferredPackages.Where(x => !x.Resolved))
                {
                    // A side counts as resolved when it is absent or already has a parsed query
                    // from an earlier pass.
                    var externalResolved = deferred.ExternalQuery == null || deferred.ExternalQueryResolved?.VersionQuery != null;
                    var userResolved = deferred.UserQuery == null || deferred.UserQueryResolved?.VersionQuery != null;

                    if (!externalResolved && deferred.ExternalQuery != null)
                    {
                        if (TryResolveQuery(deferred.ExternalQuery, resolveCache, deferred.PackageId, "external", out var resolvedExternal, out var externalError))
                        {
                            if (resolvedExternal.VersionQuery != null)
                            {
                                deferred.ExternalQueryResolved = resolvedExternal;
                                externalResolved = true;
                            }
                            // Progress counts whenever parsing succeeds, so a pass can be marked
                            // productive without changing any entry.
                            resolvedInPass = true;
                        }
                        else
                        {
                            // Errors are collected per package but are not used when the final
                            // exception is built.
                            AddDeferredError(errorsByPackage, deferred.PackageId, externalError);
                        }
                    }

                    if (!userResolved && deferred.UserQuery != null)
                    {
                        if (TryResolveQuery(deferred.UserQuery, resolveCache, deferred.PackageId, "user", out var resolvedUser, out var userError))
                        {
                            if (resolvedUser.VersionQuery != null)
                            {
                                deferred.UserQueryResolved = resolvedUser;
                                userResolved = true;
                            }
                            resolvedInPass = true;
                        }
                        else
                        {
                            AddDeferredError(errorsByPackage, deferred.PackageId, userError);
                        }
                    }

                    if (externalResolved && userResolved)
                    {
                        deferred.Resolved = true;
                        // The cache holds versions, so packages that refer to this one get the
                        // version its resolved queries select. It is keyed by package id, so a
                        // later package with the same id replaces the entry.
                        var queries = new[] { deferred.ExternalQueryResolved, deferred.UserQueryResolved }.Where(q => q?.VersionQuery != null).Select(q => q.VersionQuery).ToList();
                        var selected = DependencyResolver.SelectVersion(_packageSource, _installedSource, deferred.Servers, deferred.PackageId, queries, deferred.InstanceName, out _, out _, out _, out _, true);
                        if (selected != null)
                        {
                            resolveCache[deferred.PackageId] = selected.Version;
                        }
                    }
                }

                // A chain of variable references longer than four hops is not followed to the end.
                passCount++;

                // Safety check to prevent infinite loops
                if (!resolvedInPass || passCount >= 4)
                    break;
            }

            // A package with either side still unresolved raises an error.
            var unresolvedPackages = _deferredPackages
                .Where(x => !x.Resolved)
                .ToList();

            if (unresolvedPackages.Any())
            {
                var details = unresolvedPackages.Select(u =>
                {
                    if (u.UserQuery?.RawVersionQuery != null && u.ExternalQuery?.RawVersionQuery != null)
                        return u.PackageId + " (user: '" + u.UserQuery.RawVersionQuery + "', external: '" + u.ExternalQuery.RawVersionQuery + "')";
                    return u.PackageId + ": " + (u.UserQuery?.RawVersionQuery ?? u.ExternalQuery?.RawVersionQuery ?? "no version query");
                });
                throw new GoCurrentException("Could not resolve variables used in version queries for the following package(s): " + string.Join("; ", details));
            }

            // Reconstruct all package adds with resolved queries
            var resolvedPackageAdds = GetPackagesWithResolvedVersions(_allPackageAdds, _deferredPackages);

            foreach (var package in resolvedPackageAdds)
            {
                if (package.IsPackageQueryOnly)
                {
                    _newResolver.Add(package.PackageQuery, package.ExternalQuery);
                }
                else
                {
                    _newResolver.Add(package.Servers, package.PackageId, package.ExternalQuery, package.UserQuery, package.InstanceName);
                }
            }
        }

        /// <summary>
        /// One recorded add together with its resolution state; ExternalQueryResolved and
        /// UserQueryResolved stay null until their pass succeeds.
        /// </summary>
        private class DeferredPackageAdd
        {
            public Guid[] Servers { get; set; }
            public string PackageId { get; set; }
            public VersionQueryWithVariables ExternalQuery { get; set; }
            public VersionQueryWithVariables UserQuery { get; set; }
            public VersionQueryWithVariables ExternalQueryResolved { get; set; }
            public VersionQueryWithVariables UserQueryResolved { get; set; }
            public string InstanceName { get; set; }
            public PackageQuery PackageQuery { get; set; }
            public bool Resolved { get; set; }

            public bool IsPackageQueryOnly => PackageQuery != null;
        }

        private static bool TryResolveQuery(VersionQueryWithVariables queryWithVars, Dictionary<string, string> cache, string packageId, string queryType, out VersionQueryWithVariables resolved, out string errorMessage)
        {
            resolved = null;
            errorMessage = null;

            // A query that already parsed needs no substitution and is returned as is.
            if (queryWithVars?.VersionQuery != null)
            {
                resolved = queryWithVars;
                return true;
            }

            var rawQuery = queryWithVars?.RawVersionQuery;
            var resolvedQuery = VariableResolver.ResolveVariablesInString(rawQuery, cache);

            if (!VersionQuery.TryParse(resolvedQuery, out var vq))
            {
                errorMessage = "Unable to parse resolved " + queryType + " version query for package '" + packageId + "': raw='" + rawQuery + "', resolved='" + resolvedQuery + "'";
                return false;
            }

            // Keeps the raw text with the parsed query so error messages can still show what the
            // user wrote.
            resolved = new VersionQueryWithVariables(rawQuery, vq);
            return true;
        }

        private static void AddDeferredError(Dictionary<string, List<string>> errors, string packageId, string error)
        {
            if (!errors.TryGetValue(packageId, out var list))
            {
                list = new List<string>();
                errors[packageId] = list;
            }
            list.Add(error);
        }

        private static List<DeferredPackageAdd> GetPackagesWithResolvedVersions(IEnumerable<DeferredPackageAdd> allPackages, IEnumerable<DeferredPackageAdd> deferredPackages)
        {
            // Keyed by package id and instance name, so each instance of a package is matched
            // with its own deferred add.
            var resolvedLookup = deferredPackages
                .Where(d => d.Resolved)
                .ToDictionary(d => PackageHelpers.GetKey(d.PackageId, d.InstanceName), d => d);

            return allPackages.Select(pkg =>
            {
                // An add is replaced by the resolved deferred entry of the same package and
                // instance, including its servers.
                if (resolvedLookup.TryGetValue(PackageHelpers.GetKey(pkg.PackageId, pkg.InstanceName), out var resolved))
                {
                    // Prefer the original query if it was already resolved, otherwise use the resolved one
                    var resolvedPkg = new DeferredPackageAdd
                    {
                        Servers = resolved.Servers,
                        PackageId = resolved.PackageId,
                        ExternalQuery = (resolved.ExternalQuery?.VersionQuery != null) ? resolved.ExternalQuery : resolved.ExternalQueryResolved,
                        UserQuery = resolved.UserQuery?.VersionQuery != null ? resolved.UserQuery : resolved.UserQueryResolved,
                        ExternalQueryResolved = resolved.ExternalQueryResolved,
                        UserQueryResolved = resolved.UserQueryResolved,
                        InstanceName = resolved.InstanceName,
                        PackageQuery = resolved.PackageQuery,
                        Resolved = resolved.Resolved
                    };

                    // A PackageQuery carries its own version query, so it is rebuilt with the
                    // resolved user query; otherwise the second resolver would still see the
                    // variable.
                    if (resolvedPkg.IsPackageQueryOnly && resolvedPkg.UserQueryResolved != null)
                    {
                        resolvedPkg.PackageQuery = new PackageQuery(
                            resolvedPkg.PackageQuery.Id,
                            resolvedPkg.UserQuery,
                            resolvedPkg.PackageQuery.InstanceName,
                            resolvedPkg.PackageQuery.UpdateStrategy);
                    }

                    return resolvedPkg;
                }

                return pkg;
            }).ToList();
        }


        private void DeferPackage(Guid[] servers, string packageId, VersionQueryWithVariables externalQuery, VersionQueryWithVariables userQuery, string instanceName)
        {
            _deferredPackages.Add(new DeferredPackageAdd
            {
                Servers = servers,
                PackageId = packageId,
                ExternalQuery = externalQuery,
                UserQuery = userQuery,
                InstanceName = instanceName
            });
        }
    }
}

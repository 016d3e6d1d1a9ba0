/*
 * Looks up package versions in a source list and records version constraints on a package being
 * resolved. GetPackageVersion picks exact-version, range or query mode from its arguments, and
 * uses a SourceListAdapter over the one source list for range and query lookups. The constraint
 * methods write into a PackageResolveInfo's VersionQueryConstraints dictionary keyed by
 * DependencyGraphPackageKey. IsUser and IsExternal tell user and external keys apart by a prefix
 * on PackageId, and ConstraintsToString uses them to label entries. GetKey, ReverseKey and
 * KeyToString pack a package id and an instance name into one string and take it apart again.
 */
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Utils;
using System;

namespace MelriVik.GoCurrent.Common.Packages
{
    public static class PackageHelpers
    {
        /// <summary>
        /// An exact version takes precedence over a range, and a range over a query, so only the
        /// first non-null selector is used. Every path returns a list, which is empty when nothing
        /// matches.
        /// </summary>
        public static List<PackageVersion> GetPackageVersion(string packageId, string version,
            string versionRange, string versionQuery, SourceList sourceList, bool includePreReleasesInRange = true,
            bool sortDesc = false)
        {
            var adapter = new SourceListAdapter(sourceList);
            var result = new List<PackageVersion>();
            // With no selector at all, the call falls into range mode with an empty range, which
            // lists every version of the package.
            if (version == null && versionRange == null && versionQuery == null)
            {
                versionRange = "";
            }
            if (version != null)
            {
                var semVersion = SemanticVersion.Parse(version);
                if (!sourceList.Packages.ContainsKey(packageId)) return result;
                // Versions are compared by their normalized strings, so the requested version
                // matches whenever its ToNormalizedString equals a stored NormalizedVersion.
                var package = sourceList.Packages[packageId].FirstOrDefault(p => p.NormalizedVersion == semVersion.ToNormalizedString());
                if (package != null)
                { result.Add(package); }
                return result;
            }
            if (versionRange != null)
            {
                VersionQuery query;
                // An empty range with pre-releases allowed uses the predefined EmptyPreReleases
                // query. Any other range is parsed and built into a query that carries the
                // includePreReleasesInRange flag.
                if (versionRange == string.Empty && includePreReleasesInRange)
                    query = VersionQuery.EmptyPreReleases;
                else
                    query = VersionQuery.NewFromRange(VersionQuery.Parse(versionRange), false, false, includePreReleasesInRange);
                // An empty server array means the adapter searches only its own prioritized
                // server, which here is the single source list.
                var candidates = adapter.GetCandidates(new Guid[0], packageId, query).ToList();
                // The order the adapter yields is replaced by a plain version sort, ascending
                // unless sortDesc is set.
                if (sortDesc)
                {
                    candidates.Sort((x, y) => y.GetVersion().CompareTo(x.GetVersion()));
                }
                else
                {
                    candidates.Sort((x, y) => x.GetVersion().CompareTo(y.GetVersion()));
                }
                return candidates;
            }
            if (versionQuery != null)
            {
                bool newOrUpdated; bool isInstance; Guid? sourceGuid;
                // Query mode leaves the choice to DependencyResolver.SelectVersion, so at most one
                // version is returned. The out values it sets are not used here.
                var selected = DependencyResolver.SelectVersion(adapter, null, new Guid[0], packageId,
                    new List<VersionQuery> { VersionQuery.Parse(versionQuery) }, out newOrUpdated, out isInstance, out sourceGuid, false);
                if (selected != null)
                    result.Add(selected);
                return result;
            }
            return result;
        }

        /// <summary>
        /// A blank dependent id, or the special "$User$Selected" id, is stored under the external
        /// key and overwrites any earlier external constraint. Any other dependent is keyed by its
        /// id and instance name, and a second constraint from the same pair throws
        /// InvalidProgramException.
        /// </summary>
        public static void AddDependentVersionQuery(this PackageResolveInfo packageResolveInfo,
            string dependentId, string instanceName, VersionQuery versionQuery)
        {
            if (string.IsNullOrWhiteSpace(dependentId) || dependentId == "$User$Selected")
            {
                packageResolveInfo.VersionQueryConstraints[DependencyGraphPackageKey.CreateExternal()] = versionQuery;
            }
            else
            {
                var key = DependencyGraphPackageKey.Create(dependentId, instanceName);
                if (packageResolveInfo.VersionQueryConstraints.ContainsKey(key))
                {
                    throw new InvalidProgramException(string.Format("Package \"{0}\" already has dependency from package: \"{1}\".",
                                                           packageResolveInfo.PackageId, dependentId));
                }
                else
                {
                    packageResolveInfo.VersionQueryConstraints[key] = versionQuery;
                }

            }
        }

        /// <summary>
        /// Blank dependent ids are ignored, so constraints stored under the external key are never
        /// removed here.
        /// </summary>
        public static void UndoDependentVersionQuery(this PackageResolveInfo packageResolveInfo, string dependentId, string instanceName)
        {
            var key = DependencyGraphPackageKey.Create(dependentId, instanceName);
            if (!string.IsNullOrWhiteSpace(dependentId) && packageResolveInfo.VersionQueryConstraints.ContainsKey(key))
            {
                packageResolveInfo.VersionQueryConstraints.Remove(key);
            }
        }

        /// <summary>
        /// Repeated calls narrow UserVersionQuery to the intersection of all queries given. The
        /// user-key entry in VersionQueryConstraints holds only the query from the latest call.
        /// </summary>
        public static void AddUserVersionQuery(this PackageResolveInfo packageResolveInfo,
            VersionQueryWithVariables versionQuery)
        {
            if (packageResolveInfo.UserVersionQuery != null)
            {
                packageResolveInfo.UserVersionQuery = new VersionQueryWithVariables(VersionQuery.Intersection(
                                                        packageResolveInfo.UserVersionQuery.VersionQuery, versionQuery.VersionQuery));
            }
            else
            {
                packageResolveInfo.UserVersionQuery = versionQuery;
            }
            packageResolveInfo.VersionQueryConstraints[DependencyGraphPackageKey.CreateUser()] = versionQuery.VersionQuery;
        }

        /// <summary>
        /// Entries follow the dictionary's enumeration order and are joined with ", ", for example
        /// "User specified: X, Other: Y, P: Z". Keys that are neither user nor external print
        /// through their own ToString.
        /// </summary>
        public static string ConstraintsToString(Dictionary<DependencyGraphPackageKey, VersionQuery> constraints)
        {
            var resultList = new List<string>();
            foreach (var p in constraints.Keys)
            {
                if (p.IsUser())
                {
                    resultList.Add(string.Format("User specified: {0}", constraints[p]));
                }
                else if (p.IsExternal())
                {
                    resultList.Add(string.Format("Other: {0}", constraints[p]));
                }
                else
                {
                    resultList.Add(string.Format("{0}: {1}", p, constraints[p]));
                }
            }
            return string.Join(", ", resultList);
        }

        /// <summary>
        /// String keys are made readable through KeyToString, so an instance name shows in
        /// parentheses.
        /// </summary>
        public static string ConstraintsToString(List<KeyValuePair<string, VersionQuery>> constraints)
        {
            var resultList = new List<string>();
            foreach (var c in constraints)
            {
                resultList.Add(string.Format("{0}: {1}", KeyToString(c.Key), c.Value));
            }
            return string.Join(", ", resultList);
        }

        /// <summary>
        /// For example, GetKey("A", "x") gives "A&amp;&amp;&amp;&amp;&amp;x", while a blank
        /// instance name gives just "A".
        /// </summary>
        public static string GetKey(string packageId, string instanceName = null)
        {
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                return packageId;
            }
            else
            {
                return packageId + "&&&&&" + instanceName;
            }
        }

        /// <summary>
        /// This is the inverse of GetKey. A key without the separator yields a null instance name,
        /// and any segments after the second are ignored.
        /// </summary>
        public static void ReverseKey(string key, out string packageId, out string instanceName)
        {
            var splitted = key.Split(new[] { "&&&&&" }, System.StringSplitOptions.None);
            packageId = splitted[0];
            instanceName = null;
            if (splitted.Length > 1)
            {
                instanceName = splitted[1];
            }
        }

        /// <summary>
        /// For example, "A&amp;&amp;&amp;&amp;&amp;x" becomes "A (x)", and "A" stays "A".
        /// </summary>
        public static string KeyToString(string key)
        {
            string packageId, instanceName;
            ReverseKey(key, out packageId, out instanceName);
            if (!string.IsNullOrWhiteSpace(instanceName))
            {
                return packageId + " (" + instanceName + ")";
            }
            return packageId;
        }

        /// <summary>
        /// This is a prefix test on PackageId using StartsWith with its default, culture-sensitive
        /// comparison.
        /// </summary>
        public static bool IsUser(this DependencyGraphPackageKey key)
        {
            return key.PackageId.StartsWith("USER");
        }

        public static bool IsExternal(this DependencyGraphPackageKey key)
        {
            return key.PackageId.StartsWith("EXTERNAL");
        }
    }
}

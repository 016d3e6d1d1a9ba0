/*
 * Holds the resolution state of one package: its chosen version, the user query, the version
 * constraints placed on it, the instance and servers it targets, and status flags. The shared key
 * type is used for the constraint map. That map is exposed both as raw entries and as a list of
 * distinct queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class PackageResolveInfo
    {
        public string PackageId { get; set; }
        public IPackageVersion PackageVersion { get; set; }
        public VersionQueryWithVariables UserVersionQuery { get; set; }
        public Dictionary<DependencyGraphPackageKey, VersionQuery> VersionQueryConstraints = new Dictionary<DependencyGraphPackageKey, VersionQuery>();
        public List<KeyValuePair<string, VersionQuery>> InstalledVersionQueryConstraints = new List<KeyValuePair<string, VersionQuery>>();
        /// <summary>
        /// Recomputed on each access; queries with the same string form count as duplicates and
        /// only the first is kept.
        /// </summary>
        public List<VersionQuery> VersionQueryConstraintsValues => VersionQueryConstraints.Values.DistinctByEx(v => v.ToString()).ToList();
        public bool NewOrUpdated { get; set; }
        public string InstanceName { get; set; }
        public bool Selected { get; set; }
        public bool IsInstance { get; set; }
        public Guid? ServerSourceGuid { get; set; }
        public Guid[] Servers { get; set; }
        public PackageQuery PackageQuery { get; set; }

        public override string ToString()
        {
            // Expects UserVersionQuery and PackageVersion to be set; the user query text is
            // appended in parentheses when it has one.
            return UserVersionQuery.VersionQuery != null
                ? $"{PackageId} v{PackageVersion.Version} ({UserVersionQuery.VersionQuery})"
                : PackageId + " v" + PackageVersion.Version;
        }
    }
}

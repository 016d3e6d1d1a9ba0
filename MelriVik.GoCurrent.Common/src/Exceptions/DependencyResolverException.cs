/*
 * Reports a dependency resolution failure. It can also name the package and the version constraint
 * that applied to each package key.
 */
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class DependencyResolverException : GoCurrentException
    {
        public string PackageId { get; }
        public Dictionary<DependencyGraphPackageKey, VersionQuery> Constraints { get; }

        /// <summary>
        /// This constructor leaves PackageId and Constraints null.
        /// </summary>
        public DependencyResolverException(string message) : base(message) { }

        public DependencyResolverException(string message, string packageId, Dictionary<DependencyGraphPackageKey, VersionQuery> constraints) : base(message) {
            PackageId = packageId;
            Constraints = constraints;
        }
    }
}

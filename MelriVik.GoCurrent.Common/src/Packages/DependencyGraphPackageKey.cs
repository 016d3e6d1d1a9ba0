/*
 * Identifies a node in a package dependency graph by package id plus an optional instance name,
 * and serves as a dictionary key. A null and an empty instance name count as the same key in both
 * Equals and GetHashCode, so lookups stay consistent. The factory methods build keys; the user and
 * external variants give random-suffixed ids with no instance name.
 */
using System.IO;
using Newtonsoft.Json;

namespace MelriVik.GoCurrent.Common.Packages
{
    public struct DependencyGraphPackageKey
    {
        public string PackageId { get; set; }
        public string InstanceName { get; set; }

        public override string ToString()
        {
            // For example, id "pkg" with instance "inst" prints "pkg (inst)"; with a null or empty
            // instance it prints just "pkg".
            return !string.IsNullOrEmpty(InstanceName) ? $"{PackageId} ({InstanceName})" : PackageId;
        }

        public override bool Equals(object obj)
        {
            return obj is DependencyGraphPackageKey && Equals((DependencyGraphPackageKey) obj);
        }

        public override int GetHashCode()
        {
            // Empty and null instance names both hash to 0, matching Equals, which treats them as
            // equal.
            return ((PackageId != null ? PackageId.GetHashCode() : 0) * 397) ^
                   (!string.IsNullOrEmpty(InstanceName) ? InstanceName.GetHashCode() : 0);
        }

        public bool Equals(DependencyGraphPackageKey other)
        {
            // Package ids compare case-sensitively; instance names match when both are null or
            // empty, or when they are equal.
            return PackageId == other.PackageId && (
                       (string.IsNullOrEmpty(InstanceName) && string.IsNullOrEmpty(other.InstanceName)) ||
                       InstanceName == other.InstanceName);
        }

        public static DependencyGraphPackageKey Create(string packageId, string instanceName = null)
        {
            return new DependencyGraphPackageKey
            {
                PackageId = packageId,
                InstanceName = instanceName
            };
        }

        public static DependencyGraphPackageKey CreateUser()
        {
            return new DependencyGraphPackageKey
            {
                PackageId = $"USER-{Path.GetRandomFileName()}"
            };
        }

        public static DependencyGraphPackageKey CreateExternal()
        {
            return new DependencyGraphPackageKey
            {
                PackageId = $"EXTERNAL-{Path.GetRandomFileName()}"
            };
        }
    }
}

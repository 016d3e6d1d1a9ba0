/*
 * Describes a package by id, version, instance name, version query, dependencies and flags. Its
 * identity is Id, Version and InstanceName: Equals and GetHashCode use exactly these three.
 * IsSamePackageAndInstance and AreSamePackageVersionAndInstance compare the same fields but treat
 * a null and an empty instance name as equal. GetDependencyKey builds a lookup key from Id and
 * instance. Version strings are parsed on demand, and the version query is parsed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Messages
{
    [Serializable]
    public class PackageInfo : IInstalledPackage, IPackageVersion
    {
        /// <summary>
        /// Parsed form of VersionQuery, filled by GetVersionQuery; both attributes keep it out of
        /// serialization, and Copy does not carry it, so a copy parses again.
        /// </summary>
        [NonSerialized]
        [IgnoreDataMember] private VersionQueryWithVariables _versionQuery;

        /// <summary>
        /// Copies every settable property; the Dependencies list is new but its Dependency objects
        /// are shared with this instance, and a null list becomes an empty one.
        /// </summary>
        public PackageInfo Copy()
        {
            return new PackageInfo {
                    Id = Id,
                    Version = Version,
                    VersionQuery = VersionQuery,
                    Name = Name,
                    InstanceName = InstanceName,
                    Selected = Selected,
                    Hash = Hash,
                    AlwaysUpdateDependencies = AlwaysUpdateDependencies,
                    SubstituteFor = SubstituteFor,
                    Order = Order,
                    Dependencies =
                        Dependencies != null ? new List<Dependency>(this.Dependencies) : new List<Dependency>()
                }
                ;
        }

        public string Id { get; set; }

        /// <summary>
        /// If version is empty, use the latest
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Derived, not stored: true once InstanceName holds non-whitespace text, e.g. "A" but not
        /// " ".
        /// </summary>
        public bool Instance => !string.IsNullOrWhiteSpace(InstanceName);

        public List<Dependency> Dependencies { get; set; } = new List<Dependency>();

        public string VersionQuery { get; set; }
        public int Order { get; set; }
        public string Name { get; set; }
        
        public string InstanceName { get; set; }
        
        public bool Selected { get; set; }
        
        public SemanticVersion GetVersion()
        {
            // An empty or null Version yields null rather than a parsed version, so callers must
            // handle null.
            if (string.IsNullOrEmpty(this.Version))
                return null;

            return SemanticVersion.Parse(this.Version);

        }

        public VersionQueryWithVariables GetVersionQuery()
        {
            if (this._versionQuery == null)
            {
                this._versionQuery = VersionQueryWithVariables.Parse(this.VersionQuery);
            }

            return this._versionQuery;
        }

        public string Hash { get; set; }

        /// <summary>
        /// If set, always update any dependencies, not just already installed dependencies
        /// </summary>
        public bool AlwaysUpdateDependencies { get; set; }

        /// <summary>
        /// If set - always replace the current package with the current one - good for requires-restart packages, and check sub-args if still the same
        /// </summary>
        public string SubstituteFor { get; set; }

        /// <summary>
        /// Id is compared case-sensitively, while instance names null and "" count as equal; a null
        /// info throws NullReferenceException.
        /// </summary>
        public bool IsSamePackageAndInstance(PackageInfo info)
        {
            return Id == info.Id && EqualString(InstanceName, info.InstanceName);
        }
        
        public bool AreSamePackageVersionAndInstance(PackageInfo info)
        {
            // Versions compare as strings, so "1.0" and "1.0.0" differ here.
            return IsSamePackageAndInstance(info) && Version == info.Version;
        }

        private static bool EqualString(string val1, string val2)
        {
            return (string.IsNullOrEmpty(val1) && string.IsNullOrEmpty(val2)) || val1 == val2;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as PackageInfo);
        }

        /// <summary>
        /// Stricter than IsSamePackageAndInstance: a null and an empty InstanceName are not equal
        /// here.
        /// </summary>
        protected bool Equals(PackageInfo other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(this.Id, other.Id) && string.Equals(this.Version, other.Version) &&
                   string.Equals(this.InstanceName, other.InstanceName);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same three fields as Equals, so equal objects hash alike; a null
                // field adds 0, and each step multiplies by 397 and xors, wrapping on overflow
                // inside unchecked.
                var hashCode = (this.Id != null ? this.Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.Version != null ? this.Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.InstanceName != null ? this.InstanceName.GetHashCode() : 0);
                return hashCode;
            }
        }

         public string GetDependencyKey() {
            // Package "pkg" with instance "A" gives "pkg&&&&&A"; without an instance the key is
            // just the Id, so a package and its instances get different keys.
            if (!string.IsNullOrEmpty(InstanceName)) {
                return Id + "&&&&&" + InstanceName;
            }
            return Id;
        }

        public override string ToString()
        {
            // Gives e.g. "pkg v1.2", "pkg (latest)" or "pkg v1.2 (A)".
            var versionString = string.IsNullOrEmpty(Version) ? "(latest)" : $"v{Version}";
            return string.IsNullOrEmpty(this.InstanceName) ? $"{this.Id} {versionString}" : $"{this.Id} {versionString} ({this.InstanceName})";
        }
    }
}

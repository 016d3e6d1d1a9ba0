/*
 * Holds one dependency entry: a package id, a version query string, an Optional flag and
 * OnlyRestrictVersion. GetVersionQuery parses the string into a VersionQuery on first call and
 * caches it in a field excluded from serialization.
 */
using System;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System.Runtime.Serialization;

namespace MelriVik.GoCurrent.Common.Models
{
    public class Dependency
    {
        [NonSerialized][IgnoreDataMember] private VersionQuery _versionQuery;

        public Dependency()
        {
        }

        public Dependency(string id, string versionQuery, bool optional = false, bool onlyRestrictVersion = false)
        {
            PackageId = id;
            VersionQuery = versionQuery;
            Optional = optional;
            OnlyRestrictVersion = onlyRestrictVersion;
        }

        public string PackageId { get; set; }
        public string VersionQuery { get; set; }

        public bool Optional { get; set; }

        /// <summary>
        /// Flag carried as given.
        /// </summary>
        public bool OnlyRestrictVersion { get; set; }

        /// <summary>
        /// Later calls return the cached object without parsing again.
        /// </summary>
        public VersionQuery GetVersionQuery()
        {
            if (_versionQuery == null) {

                _versionQuery = SemanticVersioning.VersionQuery.Parse(VersionQuery);
            }

            return _versionQuery;
        }
    }
}

/*
 * Describes a request for a package by id, version query, instance name, update strategy and
 * server list, stored as data-contract members. The constructors normalize input: a missing
 * version query becomes VersionQuery.EmptyAggressive, the id is trimmed and lowercased, and the
 * instance name is trimmed. An optional server Guid becomes a one-element array, and a non-blank
 * instance name goes through ManifestValidation.ValidateInstanceName. The query is kept as a
 * string; GetVersionQuery builds its parsed form lazily, and that form is dropped whenever the
 * string is set.
 */
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Runtime.Serialization;

namespace MelriVik.GoCurrent.Common.Messages
{
    [Serializable]
    [DataContract]
    public class PackageQuery
    {
        private VersionQueryWithVariables _versionQuery;
        private string _versionQueryString;

        public PackageQuery()
        {
        }

        /// <summary>
        /// Wraps the query and delegates to the other constructor, substituting EmptyAggressive
        /// when versionQuery is null.
        /// </summary>
        public PackageQuery(string id, VersionQuery versionQuery, string instanceName = null, UpdateStrategy? updateStrategy = null, Guid? serverGuid = null) : this(id, new VersionQueryWithVariables(versionQuery ?? SemanticVersioning.VersionQuery.EmptyAggressive), instanceName, updateStrategy, serverGuid)
        {
        }

        public PackageQuery(string id, VersionQueryWithVariables versionQuery, string instanceName = null, UpdateStrategy? updateStrategy = null, Guid? serverGuid = null)
        {
            var servers = serverGuid.HasValue ? new[] { serverGuid.Value } : new Guid[0];
            if (versionQuery == null)
                versionQuery = VersionQueryWithVariables.Parse(SemanticVersioning.VersionQuery.EmptyAggressive.ToString());

            _versionQuery = versionQuery;

            // Example: " MyPkg " is stored as "mypkg"; a null id stays null.
            Id = id?.Trim().ToLower();
            VersionQuery = versionQuery.ToString();

            InstanceName = instanceName?.Trim();
            UpdateStrategy = updateStrategy;
            Servers = servers;

            if (!string.IsNullOrWhiteSpace(instanceName))
            {
                ManifestValidation.ValidateInstanceName(instanceName, true);
            }
        }

        [DataMember] public string Id { get; set; }

        [DataMember]
        public string VersionQuery
        {
            get => _versionQueryString;
            // Clearing the cached parse makes GetVersionQuery parse the new string on its next
            // call.
            set
            {
                _versionQueryString = value;
                _versionQuery = null;
            }
        }

        [DataMember] public string InstanceName { get; set; }
        [DataMember] public string InstanceNameSuggestion { get; set; }

        [DataMember] public UpdateStrategy? UpdateStrategy { get; set; }

        [DataMember] public Guid[] Servers { get; set; }

        [DataMember] public bool NotSelected { get; set; }

        /// <summary>
        /// Set when the query may update an instance that already exists.
        /// </summary>
        public bool UpdateInstance { get; set; }

        public VersionQueryWithVariables GetVersionQuery()
        {
            return _versionQuery ?? (_versionQuery = VersionQueryWithVariables.Parse(VersionQuery));
        }

        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(InstanceName)) return $"{Id} ({InstanceName}) {VersionQuery}";
            return $"{Id} {VersionQuery}";
        }
    }
}

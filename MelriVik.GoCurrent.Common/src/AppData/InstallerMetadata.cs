/*
 * Plain data classes for installer metadata. An InstallerMetadata holds package groups and
 * servers, and each group holds package queries, an update strategy and argument maps. The classes
 * carry no logic, and the enum property is written by name with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelriVik.GoCurrent.Common.AppData
{
    public class InstallerPackageGroup
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string InstanceNameSuggestion { get; set; }
        /// <summary>
        /// Starts as an empty list, so a group built in code can add queries without a null check.
        /// </summary>
        public List<InstallerPackageQuery> Packages { get; set; } =  new List<InstallerPackageQuery>();
        
        [JsonConverter(typeof(StringEnumConverter))]
        public UpdateStrategy UpdateStrategy { get; set; }
        
        public Dictionary<string,Dictionary<string,string>> Arguments { get; set; }
    }

    public class InstallerPackageQuery
    {
        /// <summary>
        /// PackageId and Version are aliases that read and write Id and VersionQuery, so input
        /// using either name fills the same value.
        /// </summary>
        public string PackageId
        {
            get => Id;
            set => Id = value;
        }
        public string Id { get; set; }
        public string Version
        {
            get => VersionQuery;
            set => VersionQuery = value;
        }
        public string Path { get; set; }
        public string VersionQuery { get; set; }
        public bool Optional { get; set; }
    }

    public class InstallerMetadata
    {
        public string Name { get; set; }
        public Guid? Guid { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Unlike Servers, this list has no initializer and stays null when it is not assigned or
        /// is absent from the input.
        /// </summary>
        public List<InstallerPackageGroup> PackageGroups { get; set; }
        public List<InstallerMetadataServer> Servers { get; set; } = new List<InstallerMetadataServer>();
    }

    public class InstallerMetadataServer : IServerInstance
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Identity { get; set; }
    }
}

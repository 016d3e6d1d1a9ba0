using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// A serializable context for a package containing enough information to use a customized version of it many
    /// times without have to access the server to fetch or calculate additional info.
    /// </summary>
    [Serializable]
    public class PackageContext
    {
        public PackageInfo Package { get; set; }
        /// <summary>
        /// The cache is runtime-only and is excluded from data contract serialization.
        /// </summary>
        [IgnoreDataMember]
        public PackageContextCache Cache { get; set; } = new PackageContextCache();
        public Dictionary<string, string> Parameters { get; set; }
        public string InstanceDirectory { get; set; }

        /// <summary>
        /// Written as the enum name rather than its number in JSON.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public UpdateStrategy UpdateStrategy { get; set; }

        public Guid? ServerSourceGuid { get; set; }
        public DateTime? DateTimeInstall { get; set; }
        public DateTime? DateTimeUpdate { get; set; }

        /// <summary>
        /// Package must be set before calling this, or it throws.
        /// </summary>
        public override string ToString()
        {
            // Instance packages can share an Id, so the instance name is added to tell them apart,
            // for example "pkg (main)".
            if (Package.Instance)
            {
                // Return package Id with instance information.
                return $"{Package.Id} ({Package.InstanceName})";
            }
            else
            {
                // Return Id alone for non-instance packages.
                return Package.Id;
            }
        }
    }

    /// <summary>
    /// A cache containing temporary and non-serializable information of a package context. All package info that
    /// can be provided by the server should go in the main PackageContext record. This is just an alternative to
    /// avoid making a larger context.
    /// </summary>
    public class PackageContextCache
    {
        /// <summary>
        /// PackageContextCache carries values worked out at run time that are not persisted with
        /// the context.
        /// </summary>
        public string TemporaryDirectory { get; set; }

        /// <summary>
        /// Set when the context is used by an instance.
        /// </summary>
        public CommandType? InstanceCommandType { get; set; }

        /// <summary>
        /// Set when the command about to be called is decided.
        /// </summary>
        public CommandType? CommandType { get; set; }

        /// <summary>
        /// Set when the package has been updated from a version and it depends on that version to run.
        /// </summary>
        public string PreviousVersion { get; set; }

        public Manifest Manifest { get; set; }
    }
}

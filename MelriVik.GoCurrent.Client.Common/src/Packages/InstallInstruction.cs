/*
 * Describes one install run: package queries to install, package and instance names to remove,
 * per-key parameter maps and an update mode. Cache is left out of both JSON and data-contract
 * serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using Newtonsoft.Json;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public class InstallInstruction
    {
        /// <summary>
        /// Only Install starts as an empty list; the other collections stay null until set.
        /// </summary>
        public List<PackageQuery> Install { get; set; } = new List<PackageQuery>();
        public List<string> RemovePackages { get; set; }
        public List<string> RemoveInstances { get; set; }
        public Dictionary<string, Dictionary<string, string>> Parameters { get; set; }
        public UpdateInstanceMode UpdateInstanceMode { get; set; }

        [IgnoreDataMember]
        [JsonIgnore]
        public InstallInstructionCache Cache { get; set; }
    }
}

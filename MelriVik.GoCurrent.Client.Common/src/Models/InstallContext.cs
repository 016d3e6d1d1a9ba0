/*
 * Data for one installation: the package identity and versions, instance name and directories,
 * arguments, the packages in the install, the commands being run, environment and update strategy,
 * plus a nested Package context. Only Parameters is computed.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Client.Common.Models
{
    public class InstallContext
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string InstanceName { get; set; }

        public string PreviousVersion { get; set; }

        public Guid InstallationGuid { get; set; }

        /// <summary>
        /// An alias for Arguments: it returns the same dictionary, and it is null whenever
        /// Arguments is.
        /// </summary>
        public Dictionary<string, string> Parameters => Arguments;

        public Dictionary<string, string> Arguments { get; set; }

        public List<PackageInInstall> Packages { get; set; }

        public string InstanceDirectory { get; set; }

        public string TemporaryDirectory { get; set; }

        public CommandType Command { get; set; }

        public CommandType InstanceCommand { get; set; }

        public string PackageOnError { get; set; }

        public EnvironmentContext Environment { get; set; }

        public UpdateStrategy UpdateStrategy { get; set; }

        public InstallContext Package { get; set; }
    }

    /// <summary>
    /// An id and version pair naming one package that takes part in the install.
    /// </summary>
    public class PackageInInstall
    {
        public string Id { get; set; }

        public string Version { get; set; }
    }
}

using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Models
{
    // Data class used to exchange data between Client.Common and the GoCurrent Agent.

    public class AgentPayload
    {
        /// <summary>
        /// Contains information about how Client.Common let the 
        /// Agent know it has failed early during the startup.
        /// </summary>
        public string PackageOnError { get; set; }
        /// <summary>
        /// Command to run for the instance, passed from Client.Common to the agent.
        /// </summary>
        public CommandType InstanceCommand { get; set; }
        public Guid InstallationGuid { get; set; }

        public EnvironmentContext EnvironmentContext { get; set; }
        /// <summary>
        /// Starts empty, never null, so the receiver can enumerate it without a check.
        /// </summary>
        public List<PackageInInstall> ResolvedPackages { get; set; } = new List<PackageInInstall>();
    }
}

/*
 * Models the telemetry of one install run as plain data. InstallTelemetry carries identifiers,
 * overall and per-phase times, client details and a restart flag, and holds lists of
 * InstallTelemetryPackage and InstallTelemetryExecution entries. InstallTelemetryRequest wraps a
 * single InstallTelemetry, and InstallTelemetryResponse has no members.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Enums;

namespace MelriVik.GoCurrent.Common.Messages
{
    public class InstallTelemetry
    {
        public Guid Guid { get; set; }
        public Guid ClientGuid { get; set; }
        public Guid? ServerOrigin { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        
        /// <summary>
        /// Phase times are nullable, so a phase can stay unset, while Start and End, being
        /// non-nullable, default to DateTime.MinValue.
        /// </summary>
        public DateTime? DownloadStart { get; set; }
        public DateTime? DownloadEnd { get; set; }
        public DateTime? InstallStart { get; set; }
        public DateTime? InstallEnd { get; set; }
        public string User { get; set; }
        public string ClientType { get; set; }
        public string ClientVersion { get; set; }

        public ComponentTypes ComponentType { get; set; }
        
        public bool RestartRequired { get; set; }
        /// <summary>
        /// Both lists start empty, so entries can be added without a null check.
        /// </summary>
        public List<InstallTelemetryPackage> Packages { get; set; } = new List<InstallTelemetryPackage>();
        public List<InstallTelemetryExecution> Executions { get; set; } = new List<InstallTelemetryExecution>();
    }

    public class InstallTelemetryPackage
    {
        public string PackageId { get; set; }
        public string PackageVersion { get; set; }
        public string PreviousVersion { get; set; }
        
        /// <summary>
        /// Not initialized, so it is null until assigned.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; }
        public string InstanceName { get; set; }
        public string Hash { get; set; }
        public string Command { get; set; }
        public bool Selected { get; set; }
    }

    public class InstallTelemetryExecution
    {
        public string PackageId { get; set; }
        public string InstanceName { get; set; }
        public string Command { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        public string ErrorScriptStackTrace { get; set; }
        public bool RestartRequired { get; set; }
        public string Log { get; set; }

        /// <summary>
        /// Defaults to an empty string, unlike the other string properties here, which start null.
        /// </summary>
        public string EventLogs { get; set; } = string.Empty;
    }

    public class InstallTelemetryRequest
    {
        public InstallTelemetry InstallTelemetry { get; set; }
    }

    public class InstallTelemetryResponse
    {
    }
}

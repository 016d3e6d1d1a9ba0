using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// Represents a start-end report for an ongoing package install/update/uninstall operation.
    /// </summary>
    public class OperationReport
    {
        public PackageContext PackageContext { get; set; }
        /// <summary>
        /// A public field, not a property, so it may serialize differently from the other members.
        /// </summary>
        public List<string> Log = new List<string>();
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public CommandType Command { get; set; }
        public ErrorReport Error { get; set; }
        // When package messages have errors, the error message is shown to the user instead of the current error dialog
        public bool IsError => Error != null;
        public Guid TelemetryGuid { get; set; }
        public bool RestartRequired { get; set; }
        public List<PackageMessage> PsMessages { get; set; }
        /// <summary>
        /// True only when at least one script message is an error; a null PsMessages list counts as
        /// false.
        /// </summary>
        public bool HasCustomError => PsMessages?.Any(m => m.Type == PackageMessageType.Error) == true;
        /// <summary>
        /// The default error is shown only when an error occurred and no script supplied its own
        /// error message.
        /// </summary>
        public bool ShowDefaultError => IsError && !HasCustomError;
        public System.Collections.Generic.List<EventLogEntry> EventLogsEntries { get; set; }
    }
}

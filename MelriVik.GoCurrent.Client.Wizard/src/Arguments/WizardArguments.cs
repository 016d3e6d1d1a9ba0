using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using System;

namespace MelriVik.GoCurrent.Client.Wizard.Arguments
{
    /// <summary>
    /// Plain holder with no validation; unset strings stay null, flags false, and
    /// UpdateInstanceMode its enum's zero value.
    /// </summary>
    public class WizardArguments
    {
        public String InstallerMetadataPath  { get; set; }
        /// <summary>
        /// Set independently of InstallerMetadataPath; nothing here keeps the two consistent.
        /// </summary>
        public InstallerMetadata InstallerMetadata { get; set; }
        public InstallInstruction InstallInstruction { get; set; }
        public String ClientDirectory { get; set; }
        public Boolean Silent { get; set; }
        public Boolean ContinuingFromBefore { get; set; }
        public Boolean SelectFirst { get; set; }
        public String InstanceName { get; set; }
        public Boolean UpdateInstance { get; set; }
        public UpdateInstanceMode UpdateInstanceMode { get; set; }
    }
}

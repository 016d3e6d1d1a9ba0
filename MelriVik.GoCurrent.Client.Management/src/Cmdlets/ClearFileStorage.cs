/*
 * Deletes stored package files from the client's file storage directory, using the package
 * registry and a retention period in days.
 */
using MelriVik.GoCurrent.Client.Common.Packages;
using System.Management.Automation;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsCommon.Clear, "FileStorage")]
    public class ClearFileStorage : BaseCmdlet
    {
        [Parameter(Mandatory = false)]
        public int? RetentionDays { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            // An explicit -RetentionDays wins; otherwise the configured cleanup interval is used.
            PackageCleanup.FileCleanUp(PackageRegistry, false, ClientSettings.Data.FileStorageDirectory, RetentionDays ?? ClientSettings.Data.FileCleanupIntervalDays);
        }
    }
}

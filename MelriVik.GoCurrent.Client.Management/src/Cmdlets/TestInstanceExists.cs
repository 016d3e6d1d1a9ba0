/*
 * Writes a single boolean telling whether an instance name is taken. Occupied names are compared
 * case-insensitively and selected packages are compared exactly; for example, "POS" matches an
 * occupied "pos" but not a selected package whose instance name is "pos".
 */
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsDiagnostic.Test, "InstanceExists")]
    public class TestInstanceExists : BaseCmdlet
    {
        [Parameter(Mandatory = true)]
        public string InstanceName { get; set; }

        protected override void EndProcessing()
        {
            base.EndProcessing();

            WriteObject(PackageRegistry.GetOccupiedInstanceNames().Any(s => string.Compare(s, InstanceName, System.StringComparison.InvariantCultureIgnoreCase) == 0) ||

                        PackageRegistry.GetSelected().Any(s => s.InstanceName == InstanceName));
        }
    }
}

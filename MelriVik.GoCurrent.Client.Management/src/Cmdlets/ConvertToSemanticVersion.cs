/*
 * Converts pipeline or positional input to a SemanticVersion through PowerShell parameter binding,
 * then writes the bound value out unchanged.
 */
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System.Management.Automation;

#nullable enable
namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsData.ConvertTo, "SemanticVersion")]
    public class ConvertToSemanticVersion : PSCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Position = 1)]
        public SemanticVersion? Version { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            WriteObject(Version);
        }
    }
}

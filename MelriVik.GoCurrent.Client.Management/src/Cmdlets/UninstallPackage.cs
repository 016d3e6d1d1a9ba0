/*
 * PowerShell cmdlet that collects package ids and instance names from every pipeline record and
 * removes them all together at the end. ProcessRecord checks for admin rights and adds each
 * non-empty value once. EndProcessing asks the package engine to prepare one removal for both
 * lists, runs it synchronously, and reports any failure as an error record before stopping.
 */
using System.Collections.Generic;
using System.Management.Automation;
using MelriVik.UpdateService.Common.Cmdlets;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Utils;
using System.Threading;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets;

[Cmdlet("Uninstall", "Package", DefaultParameterSetName = ParameterSetPackageId)]
public class UninstallPackage : BaseCmdlet
{
    /// <summary>
    /// Duplicates are dropped with List.Contains, which compares strings ordinally, so "Pos" and
    /// "pos" are both kept.
    /// </summary>
    private readonly List<string> _packageIdsToRemove = new();
    private readonly List<string> _instancesToRemove = new();
    private const string ParameterSetPackageId = "By Package Id";
    private const string ParameterSetInstance = "By Instance Name";

    /// <summary>
    /// Package identifier
    /// </summary>
    [Alias("Package", "PackageVersion", "Id")]
    [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = ParameterSetPackageId)]
    public string PackageId { get; set; }

    /// <summary>
    /// Instance name
    /// </summary>
    [Alias("Instance")]
    [Parameter(Mandatory = true, Position = 1, ValueFromPipelineByPropertyName = true, ParameterSetName = ParameterSetInstance)]
    public string InstanceName { get; set; }

    protected override void ProcessRecord()
    {
        base.ProcessRecord();

        AdminUtils.EnsureAdmin(ClientData);

        // Both values are checked on every record, but only the bound parameter set supplies a
        // non-empty one.
        if (string.IsNullOrEmpty(InstanceName) == false && _instancesToRemove.Contains(InstanceName) == false)
        {
            _instancesToRemove.Add(InstanceName);
        }

        if (string.IsNullOrEmpty(PackageId) == false && _packageIdsToRemove.Contains(PackageId) == false)
        {
            _packageIdsToRemove.Add(PackageId);
        }
    }

    protected override void EndProcessing()
    {
        base.EndProcessing();

        try
        {
            Process();
        }
        catch (System.Exception e)
        {
            ExceptionHelpers.WriteAsErrorRecord(e, this, nameof(UninstallPackage));
            StopProcessing();
        }
    }

    private void Process()
    {
        using var packageEngine = GetPackageEngine();
        // Ids and instance names go into a single prepared removal. ThrowIfError turns failed
        // reports into an exception that EndProcessing catches.
        var instructions = packageEngine.PrepareRemoval(_packageIdsToRemove, _instancesToRemove);
        PackageMessageHelpers.ThrowIfError(packageEngine.Install(instructions, CancellationToken.None));
    }
}

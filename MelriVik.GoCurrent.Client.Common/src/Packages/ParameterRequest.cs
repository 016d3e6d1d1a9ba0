/*
 * Keeps the package contexts of one request together with the ParameterManagement that collects
 * their parameter values, and runs the steps that turn supplied arguments into final values.
 * Callers set arguments with SetParameters, which also fills them into the contexts, and then call
 * FinalizeParameters. CopyOfFinalizedParameters runs the same preparation on a copy and leaves the
 * live instance unchanged, and it skips logging and validation.
 */
using MelriVik.GoCurrent.Client.Common.Parameters;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Common.Packages;

public class ParameterRequest
{
    private readonly ParameterManagement _parameterManagement;

    public List<PackageContext> PackageContexts { get; private set; }

    public string? InstanceName { get; set; }
    public int Id { get; set; }

    public IReadOnlyDictionary<string, string> PackageIdToNameMap { get; }

    public ParameterRequest(ParameterManagement parameterManagement, List<PackageContext> packageContexts, Dictionary<string,string> packageIdToNameMap, string? instanceName, int id)
    {
        PackageIdToNameMap = packageIdToNameMap;
        _parameterManagement = parameterManagement;
        PackageContexts = packageContexts;
        InstanceName = instanceName;
        Id = id;
    }
    
    /// <summary>
    /// Evaluated on every read, so it reflects arguments set since the last read.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, List<ParameterDto>>> UnfilledParameters => _parameterManagement.GetUnfilledParameters();

    public void SetParameters(Dictionary<string, Dictionary<string,string>> parameters, bool setAsFill = false)
    {
        _parameterManagement.SetArguments(parameters, null, setAsFill);
        _parameterManagement.FillContext(PackageContexts);
    }

    private void Validate()
    {
        var packageVersions = new Dictionary<string, string>();
        
        foreach (var packageContext in PackageContexts)
        {
            // Maps each package id to its previously installed version for validation. A repeated
            // package id makes Dictionary.Add throw.
            packageVersions.Add(packageContext.Package.Id, packageContext.Cache.PreviousVersion);
        }
        _parameterManagement.ValidateParameters(packageVersions);
    }

    private void ApplyDefaultValues()
    {
        _parameterManagement.ApplyDefaultValues();
    }

    /// <summary>
    /// Builds system.SqlServerInstance from the server and instance names, so SRV and INST give
    /// SRV\INST. A blank instance name leaves just SRV, or an empty string when the server name is
    /// null.
    /// </summary>
    public static void UpdateSystemValues( ParameterManagement parameterManagement)
    {
        var sqlServerName = parameterManagement.GetParameter("system", "SqlServerName");
        var sqlServerInstanceName = parameterManagement.GetParameter("system", "SqlServerInstanceName");

        if (!string.IsNullOrWhiteSpace(sqlServerInstanceName))
        {
            parameterManagement.SetArgument("system", "SqlServerInstance", sqlServerName + "\\" + sqlServerInstanceName);
        }
        else
        {
            parameterManagement.SetArgument("system", "SqlServerInstance", sqlServerName ?? "");
        }
    }
    
    private void UpdateSystemValues() 
    {
        UpdateSystemValues(_parameterManagement);
    }

    private void ResolveVariables()
    {
        // ToDictionary throws if two contexts share a package id.
        var packageToInstanceNameMap = PackageContexts.ToDictionary(c => c.Package.Id, c => c.Package.InstanceName);
        _parameterManagement.ResolveVariables(packageToInstanceNameMap);
    }

    private void LogParameters()
    {
        _parameterManagement.LogParameters();
    }

    /// <summary>
    /// Order matters here. Defaults are applied before the SQL Server value is derived, variables
    /// are resolved after both steps, and validation runs last on the resolved values.
    /// </summary>
    public void FinalizeParameters()
    {
        ApplyDefaultValues();
        UpdateSystemValues();
        ResolveVariables();
        LogParameters();
        Validate();
    }

    public ParameterManagement CopyOfFinalizedParameters()
    {
        // The same steps run on a copy, so the request's own ParameterManagement stays as it was
        // set.
        var copy = _parameterManagement.Copy();
        copy.ApplyDefaultValues();
        UpdateSystemValues(copy);

        var packageToInstanceNameMap = PackageContexts.ToDictionary(c => c.Package.Id, c => c.Package.InstanceName);
        copy.ResolveVariables(packageToInstanceNameMap);

        return copy;
    }
}

/*
 * Exposes the PackageRegistry's installed packages through IInstalledAdapter, so dependency
 * resolution can ask what is installed, at which version, and which installed packages depend on a
 * given package. Every lookup reads the registry at call time, and the adapter keeps no state
 * besides the registry. Installed packages with no instance name count as shared, so they match
 * any instance that is asked for.
 */
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Client.Common.Packages;

public class PackageRegistryAdapter : IInstalledAdapter
{
	private readonly PackageRegistry _packageRegistry;

	public PackageRegistryAdapter(PackageRegistry packageRegistry)
	{
		_packageRegistry = packageRegistry;
	}

	public IEnumerable<KeyValuePair<string, VersionQuery>> GetQueriesFromDependents(string packageId, string? instanceName, List<KeyValuePair<string, string?>>? skipFromPackageIds)
	{
		var packageContexts = _packageRegistry.GetAllInstalled();

		// With an instance name, only packages of that instance and packages without an instance
		// name are kept. Without one, all installed packages are considered.
		if (!string.IsNullOrWhiteSpace(instanceName))
        {
            packageContexts = packageContexts.Where(i => string.IsNullOrWhiteSpace(i.Package.InstanceName) || i.Package.InstanceName == instanceName).ToArray();
        }

		foreach (var installedPackage in packageContexts)
		{
			// An installed package is skipped when the skip list names its id with its instance
			// name, or names its id at all when the package has no instance. Results are produced
			// lazily, one pair of dependent package id and version query for each matching
			// dependency.
			if (skipFromPackageIds == null || !skipFromPackageIds.Any(s => s.Key == installedPackage.Package.Id && (s.Value == installedPackage.Package.InstanceName || string.IsNullOrWhiteSpace(installedPackage.Package.InstanceName))))
			{
				if (installedPackage.Package.Dependencies != null)
				{
					foreach (var dependency in installedPackage.Package.Dependencies.Where(d => d.PackageId == packageId))
					{
						yield return new KeyValuePair<string,VersionQuery>(installedPackage.Package.Id, dependency.GetVersionQuery());
					}
				}
			}
		}
	}
	public bool IsInstalled(string packageId, string? instanceName)
	{
		var packageContext = _packageRegistry.GetInstalled(packageId, instanceName);
		return packageContext != null;
    }
	
	public SemanticVersion? GetInstalledVersion(string? packageId, string? instanceName)
	{
        return _packageRegistry.GetInstalled(packageId!, instanceName)?.Package?.GetVersion();
    }

    public IInstalledPackage? GetInstalledPackage(string? packageId, string? instanceName)
    {
        return _packageRegistry.GetInstalled(packageId!, instanceName)?.Package;
    }

    public IEnumerable<IInstalledPackage?> GetInstalledInstance(string instanceName)
    {
        return _packageRegistry.GetInstalledInstance(instanceName).Select(i => i.Package);
    }
}

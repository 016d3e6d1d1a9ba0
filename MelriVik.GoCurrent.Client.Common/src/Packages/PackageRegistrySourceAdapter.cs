/*
 * Offers packages already installed in one instance as the only candidates, so versions are
 * resolved against what is installed rather than against servers. The servers argument is not
 * consulted. The single candidate is the installed package converted to a package version.
 */
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Common.Packages;

public class PackageRegistrySourceAdapter : IPackageAdapter
{
	private readonly PackageRegistry _packageRegistry;
	private readonly string          _instanceName;
	/// <summary>
	/// This class never sets it, so it stays Guid.Empty.
	/// </summary>
	public Guid? LastServer { get; } = Guid.Empty;

	public PackageRegistrySourceAdapter(string instanceName, PackageRegistry packageRegistry)
	{
		if (string.IsNullOrWhiteSpace(instanceName))
		{
			throw new ArgumentException("Instance name must have a value.");
		}
		_instanceName    = instanceName;
		_packageRegistry = packageRegistry;
	}

	public IEnumerable<IPackageVersion> GetCandidates(Guid[] servers, string packageId, VersionQuery? versionQuery)
	{
		var installedPackage = _packageRegistry
			.GetAllInstalled()
			.FirstOrDefault(i => (i.Package.InstanceName == _instanceName || string.IsNullOrWhiteSpace(i.Package.InstanceName)) && i.Package.Id == packageId);

		// Because this is an iterator, the exception is thrown when enumeration starts, not when
		// GetCandidates is called. A null query accepts any installed version.
		if (installedPackage == null || versionQuery is { } && !versionQuery.Satisfies(installedPackage.Package.GetVersion()))
		{
			throw new GoCurrentException(
				$"No installed package with {packageId} in instance {_instanceName} that satisfies {versionQuery}");
		}

		yield return installedPackage.Package.ToPackageVersion();
	}
}

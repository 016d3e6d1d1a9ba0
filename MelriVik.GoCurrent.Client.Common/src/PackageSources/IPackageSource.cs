/*
 * Describes one server's package source: the server it belongs to, its current source list,
 * refreshing that list through a contract, and checking whether a package exists.
 */
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Client.Common.PackageSources;

public interface IPackageSource
{
	IServerInstance ServerInstance { get; }

	SourceList? GetSourceList();

	bool UpdateSourceList(IPackageSourceContract packageSourceClient);

	bool ContainsPackage(string packageId, SemanticVersion? version = null);
}

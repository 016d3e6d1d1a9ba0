/*
 * Server call that fetches details of one package version asynchronously, possibly returning null.
 */
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;

public interface IPackagesContract : IServerBaseContract
{
	Task<GetPackageVersionDetailsResponse?> GetPackageVersion(string packageId, string version);
}

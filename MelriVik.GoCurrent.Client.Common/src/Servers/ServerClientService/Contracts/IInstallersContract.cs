/*
 * Server calls for installers: fetching an installer's details, its packages, and install
 * instructions by their Guids.
 */
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;

public interface IInstallersContract : IServerBaseContract
{
	InstallerDetails GetInstaller(Guid installerGuid);

	IList<InstallInstructionServerDb?> GetInstallInstructions(Guid[] InstallInstructionGuids);

	IList<InstallerPackage> GetInstallerPackages(Guid installerGuid);
}

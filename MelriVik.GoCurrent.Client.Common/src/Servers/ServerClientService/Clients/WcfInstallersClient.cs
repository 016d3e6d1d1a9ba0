/*
 * Reads installer data from a WCF server. Each call fetches an IUpdateContract channel for the
 * server instance from the connection bucket's WCF provider, runs one request through Execute, and
 * returns part of the response. Nothing is cached, so every method call asks the provider for a
 * channel again.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class WcfInstallersClient : IInstallersContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IWcfServerInstance _serverInstance;

        public WcfInstallersClient(IWcfServerInstance serverInstance, ConnectionBucket connectionBucket)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
        }

        public InstallerDetails GetInstaller(Guid installerGuid)
        {
            // Asks the server for the installer's details by its Guid; the Installer object inside
            // the response is what gets returned.
            var response = _connectionBucket.GetProvider<IWcfConnectionProvider>()
                                            .GetChannel<IUpdateContract>(_serverInstance)
                                            .Execute(c => c.GetInstallerDetails(
                                                new GetInstallerDetailRequest { InstallerGuid = installerGuid }));
            // The server's instruction list is replaced by a fresh empty list, so callers get a
            // non-null Instructions collection that holds no entries from this call.
            response.Installer.Instructions = new List<InstallerInstruction>();
            return response.Installer;
        }

        public IList<InstallerPackage> GetInstallerPackages(Guid installerGuid)
        {
            // Only the InstallerPackages list of the response is returned; the rest of the
            // response is dropped.
            return _connectionBucket.GetProvider<IWcfConnectionProvider>().GetChannel<IUpdateContract>(_serverInstance)
                                    .Execute(c => c.GetInstallerPackages(
                                                 new GetInstallerPackagesRequest
                                                 {
                                                     InstallerGuid = installerGuid
                                                 })).InstallerPackages;
        }

        IList<InstallInstructionServerDb> IInstallersContract.GetInstallInstructions(Guid[] InstallInstructionGuids)
        {
            throw new NotImplementedException();
        }
    }
}

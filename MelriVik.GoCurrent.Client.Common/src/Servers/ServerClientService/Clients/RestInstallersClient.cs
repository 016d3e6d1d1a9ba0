/*
 * Fetches an installer's details, its packages and a set of install instructions from a REST
 * server, and turns the returned DTOs into client-side models. Each method takes the same path. It
 * asks the connection bucket's REST provider for an HttpClient tied to the configured server
 * instance, wraps that client in a RestClient built from its base address, waits synchronously for
 * the async call and maps the result with AutoMapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using AutoMapper;
using MelriVik.UpdateService.Common.Rest;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class RestInstallersClient : IInstallersContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IMapper _mapper;
        private readonly IRestServerInstance _serverInstance;

        /// <summary>
        /// The three dependencies are stored as given and no HttpClient is created here, so each
        /// call uses whatever client the bucket's provider returns at that moment.
        /// </summary>
        public RestInstallersClient(IRestServerInstance serverInstance, ConnectionBucket connectionBucket, IMapper mapper)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
            _mapper = mapper;
        }

        public InstallerDetails GetInstaller(Guid installerGuid)
        {
            var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
            // Result blocks the calling thread until the request finishes, and a failed request
            // surfaces as an AggregateException wrapping the original error rather than the bare
            // exception.
            var installerDto = new RestClient(httpClient.BaseAddress.ToString(), httpClient).GetInstallerAsync(installerGuid).Result;

            return _mapper.Map<InstallerDto, InstallerDetails>(installerDto);
        }

        public IList<InstallerPackage> GetInstallerPackages(Guid installerGuid)
        {
            var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
            // Only the Data collection of the paged response is mapped, and the other arguments
            // are passed through as literals. Each package DTO becomes one InstallerPackage in the
            // same order.
            var installerPackages = new RestClient(httpClient.BaseAddress.ToString(), httpClient).GetInstallerPackagesAsync(installerGuid, 1, 0, null).Result;

            return installerPackages.Data.Select(p =>
                                                            _mapper.Map<InstallerPackageDto, InstallerPackage>(p)
                                                            ).ToList();
        }

        public IList<InstallInstructionServerDb> GetInstallInstructions(Guid[] InstallInstructionGuids)
        {
            var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
            var installInstructionDb = new RestClient(httpClient.BaseAddress.ToString(), httpClient).GetListOfInstallInstructionsAsync(InstallInstructionGuids, false).Result;

            return installInstructionDb.Select(p =>
                                            _mapper.Map<UpdateService.Common.Rest.InstallInstructionDto, InstallInstructionServerDb>(p)
            ).ToList();
        }
    }
}

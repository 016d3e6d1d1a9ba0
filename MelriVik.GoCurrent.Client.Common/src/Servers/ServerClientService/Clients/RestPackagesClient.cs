/*
 * Retrieves the details of one package version from a REST server and maps them to a
 * GetPackageVersionDetailsResponse. It resolves an HttpClient for the server instance through the
 * connection bucket, wraps it in a RestClient and awaits the call without blocking.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using AutoMapper;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.UpdateService.Common.Rest;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class RestPackagesClient : IPackagesContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IMapper _mapper;
        private readonly IRestServerInstance _serverInstance;

        public RestPackagesClient(IRestServerInstance serverInstance, ConnectionBucket connectionBucket, IMapper mapper)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
            _mapper = mapper;
        }

        public async Task<GetPackageVersionDetailsResponse> GetPackageVersion(string packageId, string version)
        {
            var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
            // ConfigureAwait(false) lets the code after the await resume on any thread instead of
            // the captured context, so the mapping that follows must not depend on a UI or request
            // context.
            var packageDto = await new RestClient(httpClient.BaseAddress.ToString(), httpClient).GetPackageVersionAsync(packageId, version).ConfigureAwait(false);

            return _mapper.Map<GetPackageVersionDetailsResponse>(packageDto);
        }
    }
}

/*
 * Fetches the details of one package version from a WCF server. It uses the IUpdateContract
 * channel that the connection bucket's WCF provider gives for the configured server instance.
 */
using System.Threading.Tasks;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class WcfPackagesClient : IPackagesContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IWcfServerInstance _serverInstance;

        public WcfPackagesClient(IWcfServerInstance serverInstance, ConnectionBucket connectionBucket)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
        }
        
        public Task<GetPackageVersionDetailsResponse> GetPackageVersion(string packageId, string version)
        {
            // The WCF call runs synchronously on the caller's thread before Task.FromResult wraps
            // its response. So the returned task is already complete, and an exception from
            // Execute is thrown by this method directly instead of being stored in the task.
            return Task.FromResult(_connectionBucket.GetProvider<IWcfConnectionProvider>()
                                                    .GetChannel<IUpdateContract>(_serverInstance)
                                                    .Execute(c => c.GetPackageVersionDetails(
                                                                 new GetPackageVersionDetailsRequest()
                                                                 {
                                                                     Id = packageId,
                                                                     Version = version
                                                                 })));
        }
    }
}

/*
 * Serves package-source queries by forwarding each one to a single remote server over WCF. Every
 * call asks the shared connection bucket's WCF provider for a channel of the contract it needs,
 * always for the server instance given at construction. It then wraps its arguments in a request
 * message, runs that through the channel's Execute and turns the response into the return value.
 * Version lookups and source lists use the update contract, file lists use the file contract and
 * telemetry uses the telemetry contract. GetNextUpdateDateTime makes no server call and returns
 * the same fixed value whatever it is given.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Common.Servers.ServerClientService.Clients
{
    public class WcfPackageSourceClient : IPackageSourceContract
    {
        /// <summary>
        /// Shared source of connection providers; this class only reads from it and keeps no
        /// channels of its own between calls.
        /// </summary>
        private readonly ConnectionBucket.ConnectionBucket _connectionBucket;
        private readonly IWcfServerInstance _serverInstance;

        public WcfPackageSourceClient(IWcfServerInstance serverInstance, ConnectionBucket.ConnectionBucket connectionBucket)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
        }

        public string GetControlVersionQuery(string packageId, Guid clientId)
        {
            var client = _connectionBucket
                .GetProvider<IWcfConnectionProvider>()
                .GetChannel<Contracts.IUpdateContract>(_serverInstance);

            var response = client.Execute(c =>
                c.GetPackageVersion(
                    new GetPackageVersionRequest
                    {
                        PackageId = packageId,
                        ClientGuid = clientId
                    }));

            // An empty or whitespace-only version from the server is reported as null, the same as
            // no version at all.
            if (!string.IsNullOrWhiteSpace(response.Version))
            {
                return response.Version;
            }

            return null;
        }

        public List<PackageFile> GetFileList(string packageId, SemanticVersion version)
        {
            var channel = _connectionBucket
                .GetProvider<IWcfConnectionProvider>()
                .GetChannel<Contracts.IFileContract>(_serverInstance);

            var response = channel
                .Execute(c => c.GetFilesForPackage(new GetFilesForPackageRequest
                {
                    PackageId = packageId,
                    Version = version
                }));

            // An empty file list is taken to mean the package or version is unknown to the server,
            // so it becomes a GoCurrentException naming both instead of an empty result.
            if (response.PackageFiles.Count == 0)
            {
                throw new GoCurrentException(string.Format("Could not download package info for \"{0}\" v{1}, it does not exists on the server.", packageId, version));
            }

            return response.PackageFiles;
        }

        public DateTimeOffset GetNextUpdateDateTime(Guid clientId, string operation, DateTimeOffset date)
        {
            //Server does not need to provide this functionality, if it is not working, it works anyway
            return DateTimeOffset.MinValue;
        }

        public SourceList GetSourceList(DateTime? timestamp, Guid? sourceListServerGuid)
        {
            // Comparing a Guid? with a Guid is unequal when the Guid? is null, so a missing Guid
            // also goes out as null; only a Guid matching this server is sent along with the
            // timestamp.
            if (sourceListServerGuid != _serverInstance.Guid)
            {
                //Server guid does not match, full refresh
                sourceListServerGuid = null;
            }

            var client = _connectionBucket
                .GetProvider<IWcfConnectionProvider>()
                .GetChannel<Contracts.IUpdateContract>(_serverInstance);

            GetSourceListRequest request = new GetSourceListRequest
            {
                ServerGuid = sourceListServerGuid,
                Timestamp = timestamp,
            };

            var response = client.Execute(c => c.GetSourceList(request));

            // Null JSON is the server's signal that nothing is newer than the timestamp, and
            // callers receive null rather than an empty list.
            if (response.SourceListJson == null)
            {
                //Source list not changed, do nothing
                return null;
            }

            // The list travels as JSON text on the channel and is only turned into a SourceList
            // here.
            return AppData.JsonData<SourceList>.DeserializeFromString(response.SourceListJson);
        }

        public void SendInstallTelemetry(InstallTelemetry installTelemetry)
        {
            var channel = _connectionBucket
                .GetProvider<IWcfConnectionProvider>()
                .GetChannel<Contracts.ITelemetryContract>(_serverInstance);

            var request = new InstallTelemetryRequest
            {
                InstallTelemetry = installTelemetry
            };

            channel.Execute(c => c.ReportInstallTelemetry(request));
        }
    }
}

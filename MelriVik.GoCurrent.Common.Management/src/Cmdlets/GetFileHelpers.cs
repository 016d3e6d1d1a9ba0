/*
 * Turns the file listings of packages on a package source server into PowerShell output, either as
 * one object per file or as download requests. Both paths look up an IPackageSourceContract for
 * the request's Server through the clients provider and the shared connection bucket. They then
 * ask it for the file list of that package id and version. Downloading passes the requests, force
 * flag, progress callback and downloader to the update-service helper of the same name, and
 * supplies only the lambda that maps one request to its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Management.Models;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;

namespace MelriVik.GoCurrent.Common.Management.Cmdlets
{
    public static class GetFileHelpers
    {
        /// <summary>
        /// Builds a property bag with Id, Version (as text), Hash, FilePath and Size, where
        /// FilePath carries the file's Destination value.
        /// </summary>
        public static PSObject ConvertToPsObject(string packageId, SemanticVersion version, PackageFile packageFile)
        {
            var psObject = new PSObject();
            psObject.Members.Add(new PSNoteProperty("Id", packageId));
            psObject.Members.Add(new PSNoteProperty("Version", version.ToString()));
            psObject.Members.Add(new PSNoteProperty("Hash", packageFile.Hash));
            psObject.Members.Add(new PSNoteProperty("FilePath", packageFile.Destination));
            psObject.Members.Add(new PSNoteProperty("Size", packageFile.Size));

            return psObject;
        }

        public static void WriteFiles(
            IClientsProviderService clientsProviderService,
            ConnectionBucket connectionBucket,
            List<GetFilesArguments> requests,
            Action<Object> writeObject)
        {
            // Requests are handled in list order, and each one looks up its contract by its own
            // Server, so requests for different servers can be mixed in one list.
            foreach (var request in requests)
            {
                var contract = clientsProviderService.Get<IPackageSourceContract>(request.Server, connectionBucket);
                var packageFiles = contract.GetFileList(request.PackageId, request.Version);
                foreach (var packageFile in packageFiles)
                {
                    writeObject(ConvertToPsObject(request.PackageId, request.Version, packageFile));
                }
            }
        }

        public static void DownloadFiles(
            IClientsProviderService clientsProviderService,
            ConnectionBucket connectionBucket,
            List<GetFilesArguments> requests,
            bool force,
            Action<ProgressRecord> writeProgress,
            Downloader.Downloader downloader)
        {
            // Output checks run with the same requests and force flag before the download helper
            // is given the lambda that fetches any file list.
            MelriVik.UpdateService.Common.Cmdlets.Helpers.GetFileHelpers.ValidateOutputFiles(requests, force);

            MelriVik.UpdateService.Common.Cmdlets.Helpers.GetFileHelpers.DownloadFiles(
                arguments =>
                {
                    var packageFiles = clientsProviderService.Get<IPackageSourceContract>(arguments.Server, connectionBucket).GetFileList(
                        arguments.PackageId,
                        arguments.Version);

                    // With no FilePath every file of the package is kept; otherwise only entries
                    // whose Destination equals it ignoring case are kept, e.g. "Bin\App.dll"
                    // matches "bin\app.dll".
                    if (!string.IsNullOrEmpty(arguments.FilePath))
                    {
                        packageFiles = packageFiles.Where(b => string.Equals(
                            b.Destination,
                            arguments.FilePath,
                            StringComparison.CurrentCultureIgnoreCase)).ToList();

                        // An empty match fails with an exception naming the file, package and
                        // version rather than yielding no download requests.
                        if (packageFiles.Count == 0)
                        {
                            throw new FileNotFoundException(
                                $"The file \"{arguments.FilePath}\" was not found in package {arguments.PackageId} v{arguments.Version}.");
                        }
                    }

                    // Each remaining file becomes one download request bound to the request's
                    // server and its output directory and path.
                    return packageFiles.Select(f => f.ToDownloadRequest(arguments.Server, arguments.OutputDir, arguments.OutputPath));
                },
                requests,
                writeProgress,
                downloader);
        }
    }
}

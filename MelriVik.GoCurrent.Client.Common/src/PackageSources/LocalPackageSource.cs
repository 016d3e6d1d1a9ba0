/*
 * Builds a source list from the file lists saved in the package registry, keeping only packages
 * whose stored files are all present. The list is built on the first GetSourceList call and
 * persisted through a SourceListService in the registry directory. It is then held in the field
 * for later calls. When a persisted list already exists, only file lists written since its
 * timestamp are scanned and sent as a delta. The source serves no file lists of its own and
 * returns itself as the contract for its fixed identifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Common.PackageSources
{
    public class LocalPackageSource : IPackageSourceContract, MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces.IServerContractFactory<IPackageSourceContract>
    {
        private readonly PackageRegistry _packageRegistry;
        private SourceList _sourceList;
        private readonly string _fileStorageDir;

        public IServerInstance ServerInstance { get; } = new ServerInstance { Guid = ClientConstants.LocalPackageSourceGuid };

        public bool? Online { get; } = true;

        public LocalPackageSource(PackageRegistry packageRegistry, string fileStorageDirectory)
        {
            _packageRegistry = packageRegistry;
            _fileStorageDir = fileStorageDirectory;
        }

        /// <summary>
        /// Has neither setter nor initializer, so it stays null.
        /// </summary>
        public Exception ConnectionError { get; }

        public string GetControlVersionQuery(string packageId, Guid clientId)
        {
            return null;
        }

        /// <summary>
        /// Every call throws, naming the package and version.
        /// </summary>
        public List<PackageFile> GetFileList(string packageId, SemanticVersion version)
        {
            throw new InvalidProgramException(string.Format("No file list exist in cache for \"{0}\" v{1}).", packageId, version));
        }

        public DateTimeOffset GetNextUpdateDateTime(Guid clientId, string operation, DateTimeOffset date)
        {
            return DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Builds only while the field is null. Once set, including by the access-failure path, the
        /// same list is returned.
        /// </summary>
        public SourceList GetSourceList(DateTime? timestamp, Guid? sourceListServerGuid)
        {
            if (_sourceList == null)
            {
                PopulateSourceListFromFileList();
            }

            return _sourceList;
        }

        public void SendInstallTelemetry(InstallTelemetry installTelemetry)
        {
        }

        public bool IsServerSupported(IServerInstance serverInstance)
        {
            return serverInstance.Guid == ClientConstants.LocalPackageSourceGuid;
        }

        public IPackageSourceContract GetInstance(IServerInstance serverInstance, ConnectionBucket connectionBucket)
        {
            if (IsServerSupported(serverInstance))
            {
                return this;
            }

            return null;
        }

        /// <summary>
        /// The persisted list read here decides between a full build and a delta. With one stamped
        /// 12:00, a file list last written at 11:59 is skipped.
        /// </summary>
        private void PopulateSourceListFromFileList()
        {
            var fileListDir = new DirectoryInfo(_packageRegistry.FileListDir);
            var fileListFiles = fileListDir.EnumerateFiles("*.json", SearchOption.AllDirectories);
            var sourceListService = new SourceListService(_packageRegistry.Directory);
            _sourceList = sourceListService.GetSourceList();

            var newSourceList = new SourceList
            {
                ClientVersion = Headers.CurrentVersion.ToNormalizedString(),
                ServerVersion = Headers.CurrentVersion.ToNormalizedString(),
                Timestamp = DateTime.UtcNow
            };

            if (_sourceList != null)
            {
                newSourceList.IsDelta = true;
                fileListFiles = fileListFiles.Where(f => f.LastWriteTimeUtc >= _sourceList.Timestamp);
            }
            
            foreach (FileInfo file in fileListFiles)
            {
                var fileList = JsonData<List<PackageFile>>.DeserializeFromFile(file.FullName, false, false);

                // A package with any file missing from storage is left out.
                if (!FilesExistsInStorage(fileList))
                {
                    continue;
                }

                Manifest mf;
                try
                {
                    mf = GetManifestFromFileList(fileList);
                }
                catch (UnauthorizedAccessException)
                {
                    // Fixes an occasional issue with exclusive lock on package file when creating installer.
                    if (_sourceList == null)
                    {
                        _sourceList = new SourceList();
                    }

                    // Ends the build without persisting anything collected so far. The field keeps
                    // the list read above, or a new empty one if there was none.
                    return;
                }

                var fileHash = FileListToHash(fileList);

                FilePackageSource.ManifestToSourceList(mf, fileHash, newSourceList);
            }

            // An empty delta is not written, but a full build is written even when it is empty.
            if (newSourceList.Packages.Keys.Count > 0 || !newSourceList.IsDelta)
            {
                sourceListService.Update(newSourceList);
            }
            // The field ends up holding what the service returns after the update, not
            // newSourceList itself.
            _sourceList = sourceListService.GetSourceList();
        }

        /// <summary>
        /// Uses the same hex-of-hash plus .zip naming as the import in FilePackageSource. An empty
        /// list counts as present.
        /// </summary>
        private bool FilesExistsInStorage(List<PackageFile> packageFile)
        {
            foreach (var file in packageFile)
            {
                string hexFilename = HashHelpers.GetHexFilenameFromBase64(file.Hash) + ".zip";
                string filename = Path.Combine(_fileStorageDir, hexFilename);

                if (!File.Exists(filename))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only an entry whose destination is exactly Manifest.json is found, otherwise this
        /// throws. The first entry of its stored zip is extracted to a temp file and read. The temp
        /// directory is deleted even when reading fails.
        /// </summary>
        private Manifest GetManifestFromFileList(List<PackageFile> fileList)
        {
            var manifestEntry = fileList.FirstOrDefault(f => f.Destination == "Manifest.json");

            if (manifestEntry == null)
            {
                throw new InvalidProgramException("Could not find manifest in package.");
            }

            string hexFilename = HashHelpers.GetHexFilenameFromBase64(manifestEntry.Hash) + ".zip";
            string path = Path.Combine(_fileStorageDir, hexFilename);
            var tempDir = Constants.TempDir("Manifest", Path.GetRandomFileName());

            try
            {
                using (var archiveWrapper = new ArchiveWrapper(path, ZipArchiveMode.Read))
                {
                    var tempManifestPath = Path.Combine(tempDir, "Manifest.json");
                    archiveWrapper.ExtractToFile(archiveWrapper.EnumerateFileList().First(), tempManifestPath);
                    return JsonData<Manifest>.DeserializeFromFile(tempManifestPath, false, false);
                }
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }
        }

        /// <summary>
        /// Feeds the saved destination and hash pairs in list order, the same inputs the import
        /// hashed.
        /// </summary>
        private static string FileListToHash(List<PackageFile> fileList)
        {
            var packageHasher = new PackageHasher();

            foreach (var entry in fileList)
            {
                packageHasher.Add(entry.Destination, entry.Hash);
            }

            return packageHasher.GetHash();
        }
    }
}

/*
 * Serves packages imported from disk, kept in memory. Add treats a directory as an unpacked
 * package and any other existing file as a zip. It hashes every file and copies it into hash-named
 * zip storage. It saves the file list in the package registry, then records that list per package
 * and version and appends a version entry to the source list it serves. The object is also its own
 * contract factory, so calls through the contract see the same in-memory state that Add fills.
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
using MelriVik.GoCurrent.Common.Exceptions;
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
    public class FilePackageSource : IPackageSourceContract, IPackageSource, MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces.IServerContractFactory<IPackageSourceContract>
    {
        /// <summary>
        /// Package id, then normalized version string, then that version's file list. Filled only
        /// by AddPackageList and read by GetFileList.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<PackageFile>>> _packageFileLists = new Dictionary<string, Dictionary<string, List<PackageFile>>>();
        private readonly PackageRegistry _packageRegistry;
        private readonly SourceList _sourceList = new SourceList();
        /// <summary>
        /// IsServerSupported and GetInstance match against this same fixed identifier.
        /// </summary>
        public IServerInstance ServerInstance { get; } = new ServerInstance { Guid = ClientConstants.FilePackageSourceGuid };
        private readonly string _fileStorageDir;

        public FilePackageSource(PackageRegistry packageRegistry, string fileStorageDir)
        {
            _packageRegistry = packageRegistry;
            _fileStorageDir = fileStorageDir;
        }

        public SourceList GetSourceList()
        {
            return _sourceList;
        }

        public bool UpdateSourceList(IPackageSourceContract packageSourceClient)
        {
            // Do nothing since no other sources should update the file source list. Always up to date.
            return false;
        }

        public bool ContainsPackage(string packageId, SemanticVersion version = null)
        {
            return PackageSource.ContainsPackage(_sourceList, packageId, version);
        }

        /// <summary>
        /// Throws GoCurrentException when the path is neither an existing directory nor an existing
        /// file.
        /// </summary>
        public Manifest Add(string path)
        {
            ImportResult importResult;
            if (Directory.Exists(path))
            {
                importResult = ImportPackageFromDir(path, _packageRegistry, _fileStorageDir);
            }
            else if (File.Exists(path))
            {
                importResult = ImportPackageFromZipFile(path, _packageRegistry, _fileStorageDir);
            }
            else
            {
                throw new GoCurrentException($"\"{path}\" does not exists.");
            }

            // AddPackageList runs before ManifestToSourceList lowercases the id. A manifest id
            // "Foo" is therefore keyed "Foo" for file lists but "foo" in the source list.
            AddPackageList(importResult.Manifest.Id, importResult.Manifest.GetVersion(), importResult.FileList);
            ManifestToSourceList(importResult.Manifest, importResult.Hash, _sourceList);

            return importResult.Manifest;
        }

        /// <summary>
        /// Lowercases the manifest's id in place, then appends an entry under it, creating the list
        /// on first use. No existing version is checked, so two calls for one version give two
        /// entries. A non-blank display name wins over the name. LocalPackageSource also uses this
        /// method to build its list.
        /// </summary>
        public static void ManifestToSourceList(Manifest manifest, string hash, SourceList sourceList)
        {
            manifest.Id = manifest.Id.ToLower();

            if (!sourceList.Packages.ContainsKey(manifest.Id))
            {
                sourceList.Packages[manifest.Id] = new List<PackageVersion>();
            }

            sourceList.Packages[manifest.Id].Add(new PackageVersion
            {
                AlwaysUpdateDependencies = manifest.AlwaysUpdateDependencies,
                DateTime = DateTime.UtcNow,
                Hash = hash,
                Dependencies = manifest.Dependencies,
                Id = manifest.Id,
                Instance = manifest.Instance,
                Name = string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.Name : manifest.DisplayName,
                NormalizedVersion = manifest.GetVersion().ToNormalizedString(),
                Version = manifest.Version,
                SubstituteFor = manifest.SubstituteFor
            });
        }

        /// <summary>
        /// The manifest is extracted first so ImportPackageFromFiles can validate it before storing
        /// anything. The other entries are extracted lazily while that method enumerates them, so
        /// the call must stay inside the using block while the archive is open. The finally block
        /// removes the temp directory even when validation or extraction throws.
        /// </summary>
        private static ImportResult ImportPackageFromZipFile(string path, PackageRegistry packageRegistry, string fileStorageDir)
        {
            var tempDir = Constants.TempDir("ZipPackage", Path.GetRandomFileName());

            try
            {
                using (var archiveWrapper = new ArchiveWrapper(path, ZipArchiveMode.Read))
                {
                    archiveWrapper.ExtractToFile("Manifest.json", Path.Combine(tempDir, "Manifest.json"));

                    var files = archiveWrapper.EnumerateEntries().Select(f =>
                    {
                        string file = Path.Combine(tempDir, f.Path);

                        // An entry resolving outside the temp directory, such as one starting with
                        // "..", aborts the whole import.
                        if (!IsPathInsideDirectory(tempDir, file))
                        {
                            throw new GoCurrentException($"Package entry \"{f.Path}\" points outside of the package.");
                        }

                        string dir = Path.GetDirectoryName(file);

                        if (!string.IsNullOrWhiteSpace(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        // Skips a file already on disk, such as Manifest.json extracted above.
                        if (!File.Exists(file))
                        {
                            f.ExtractToFile(file);
                        }

                        return file;
                    });

                    return ImportPackageFromFiles(files, tempDir, packageRegistry, fileStorageDir, File.Delete);
                }
            }
            finally
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
        }

        /// <summary>
        /// Appending one separator stops a shared-prefix sibling from passing. For dir C:\t\abc,
        /// C:\t\abc\x.dll passes, while C:\t\abcd\x.dll and C:\t\abc\..\x.dll (which resolves to
        /// C:\t\x.dll) fail. Case is ignored.
        /// </summary>
        private static bool IsPathInsideDirectory(string dir, string path)
        {
            var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without a search option only top-level files are listed. No cleanup callback is passed,
        /// so the source files stay in place.
        /// </summary>
        private static ImportResult ImportPackageFromDir(string dir, PackageRegistry packageRegistry, string fileStorageDir)
        {
            return ImportPackageFromFiles(Directory.EnumerateFiles(dir), dir, packageRegistry, fileStorageDir);
        }

        /// <summary>
        /// Throws if Manifest.json is missing from dir or fails validation, before any file is
        /// stored.
        /// </summary>
        private static ImportResult ImportPackageFromFiles(IEnumerable<string> files, string dir, PackageRegistry packageRegistry, string fileStorageDir, Action<string> fileCleanUp = null)
        {
            var packageHasher = new PackageHasher();
            var manifestPath = Path.Combine(dir, "Manifest.json");

            if (!File.Exists(manifestPath))
            {
                throw new GoCurrentException($"Manifest file missing from package.");
            }

            var manifest = JsonData<Manifest>.DeserializeFromFile(manifestPath, false, false);
            ManifestValidation.ValidateManifest(manifest);

            var specialFiles = ManifestHelpers.GetSpecialFilesFromManifest(manifest);

            var fileList = new List<PackageFile>();

            // The SHA-1 hash is used in two forms. Base64 goes into the file list and package
            // hash, and hex plus .zip becomes the storage name, so identical content from any
            // package shares one stored zip.
            foreach (string file in files)
            {
                var hash = HashHelpers.GetSha1HashFromFile(file);
                var base64Hash = HashHelpers.GetBase64Encoded(hash);
                var fileInfo = new FileInfo(file);
                var hexFilename = HashHelpers.GetHexFilename(hash) + ".zip";
                var storeFile = Path.Combine(fileStorageDir, hexFilename);

                MoveToFileStorage(file, storeFile);

                var trimmedPath = TrimDirFromPath(dir, file);
                var trimmedPathLowered = trimmedPath.ToLower();

                var packageFile = new PackageFile
                {
                    Hash = base64Hash,
                    Destination = trimmedPath,
                    Size = fileInfo.Length,
                    Prefetch = specialFiles.Prefetch.Contains(trimmedPathLowered),
                    Store = specialFiles.Store.Contains(trimmedPathLowered),
                };

                fileList.Add(packageFile);
                // LocalPackageSource recomputes the package hash from a saved list with these same
                // destination and hash pairs.
                packageHasher.Add(packageFile.Destination, base64Hash);

                // Only zip imports pass a callback, which deletes the extracted copy once stored.
                fileCleanUp?.Invoke(file);
            }

            var packageHash = packageHasher.GetHash();

            // A file list already saved under this package hash is left as is.
            if (!packageRegistry.TestFileListForPackage(packageHash))
            {
                packageRegistry.SaveFileListForPackage(packageHash, fileList);
            }

            return new ImportResult { Hash = packageHash, Manifest = manifest, FileList = fileList };
        }

        /// <summary>
        /// Replaces any list already recorded for this id and normalized version; the id is used
        /// exactly as given.
        /// </summary>
        public void AddPackageList(string packageId, SemanticVersion version, List<PackageFile> packageList)
        {
            if (!_packageFileLists.ContainsKey(packageId))
            {
                _packageFileLists[packageId] = new Dictionary<string, List<PackageFile>>();
            }

            _packageFileLists[packageId][version.ToNormalizedString()] = packageList;
        }

        /// <summary>
        /// Wraps the file as one zip entry named after its original file name. An existing store
        /// file is kept untouched. LocalPackageSource relies on this single entry when reading a
        /// stored manifest.
        /// </summary>
        private static void MoveToFileStorage(string filePath, string storeTo)
        {
            var file = Path.GetFileName(filePath);
            var dir = Path.GetDirectoryName(storeTo);

            if (!Directory.Exists(dir) && dir != null)
            {
                Directory.CreateDirectory(dir);
            }

            if (!File.Exists(storeTo))
            {
                CompressUtils.CreateEntryFromFile(filePath, storeTo, file);
            }
        }

        /// <summary>
        /// For dir C:\pkg and path C:\pkg\bin\a.dll this gives bin\a.dll. A path not starting with
        /// dir, ignoring case, comes back unchanged.
        /// </summary>
        private static string TrimDirFromPath(string dir, string path)
        {
            if (path.StartsWith(dir, StringComparison.CurrentCultureIgnoreCase))
            {
                return path.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar);
            }

            return path;
        }

        public string GetControlVersionQuery(string packageId, Guid clientId)
        {
            return null;
        }

        /// <summary>
        /// Lookup uses the exact id casing and returns null for a package or version not added
        /// through this instance.
        /// </summary>
        public List<PackageFile> GetFileList(string packageId, SemanticVersion version)
        {
            string normalizedVersion = version.ToNormalizedString();

            if (_packageFileLists.ContainsKey(packageId) &&
                _packageFileLists[packageId].ContainsKey(normalizedVersion))
            {
                return _packageFileLists[packageId][normalizedVersion];
            }

            return null;
        }

        public DateTimeOffset GetNextUpdateDateTime(Guid clientId, string operation, DateTimeOffset date)
        {
            return DateTimeOffset.MinValue;
        }


        public SourceList GetSourceList(DateTime? timestamp, Guid? sourceListServerGuid)
        {
            return _sourceList;
        }

        public void SendInstallTelemetry(InstallTelemetry installTelemetry)
        {
        }

        public bool IsServerSupported(IServerInstance serverInstance)
        {
            return serverInstance.Guid == ClientConstants.FilePackageSourceGuid;
        }

        /// <summary>
        /// Returns this same instance for a supported server and null otherwise.
        /// </summary>
        public IPackageSourceContract GetInstance(IServerInstance serverInstance, ConnectionBucket connectionBucket)
        {
            if (IsServerSupported(serverInstance))
            {
                return this;
            }

            return null;
        }
    }

    /// <summary>
    /// Carries an import's manifest, package hash and file list back to Add.
    /// </summary>
    internal class ImportResult
    {
        public Manifest Manifest { get; set; }
        public string Hash { get; set; }
        public List<PackageFile> FileList { get; set; }
    }
}

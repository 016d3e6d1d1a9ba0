using System.IO.Compression;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.Utils;

namespace PackageServer
{
    /// <summary>
    /// The packages the server holds: every package folder or zip under the data folder's
    /// "packages" folder, imported the way the client imports a local package (manifest
    /// validation, SHA-1 file hashes, one zip per file named by its hash, the package hash from
    /// PackageHasher), plus the compressed size and hash of each stored zip.
    /// </summary>
    public class PackageStore
    {
        private readonly Dictionary<string, Manifest> _manifests = new Dictionary<string, Manifest>();
        private readonly Dictionary<string, List<PackageFile>> _fileLists = new Dictionary<string, List<PackageFile>>();

        public PackageStore(string packagesDir, string storeDir)
        {
            StoreDir = storeDir;
            SourceList.Timestamp = DateTime.UtcNow;
            if (!Directory.Exists(packagesDir))
                return;

            foreach (var dir in Directory.GetDirectories(packagesDir).OrderBy(d => d))
                Import(dir, Directory.GetFiles(dir));

            foreach (var zip in Directory.GetFiles(packagesDir, "*.zip").OrderBy(f => f))
            {
                var dir = Path.Combine(storeDir, "import", Path.GetRandomFileName());
                ZipFile.ExtractToDirectory(zip, dir);
                Import(dir, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
                Directory.Delete(dir, true);
            }
        }

        public string StoreDir { get; }

        public SourceList SourceList { get; } = new SourceList();

        public Manifest GetManifest(string id, string version) => _manifests.GetValueOrDefault(Key(id, version));

        public List<PackageFile> GetFileList(string id, string version) => _fileLists.GetValueOrDefault(Key(id, version));

        /// <summary>
        /// The stored zip of a file, by the file's base64 hash; null when the server has no such file.
        /// </summary>
        public string GetStoredFile(string hash)
        {
            try
            {
                var path = Path.Combine(StoreDir, HashHelpers.GetHexFilenameFromBase64(hash) + ".zip");
                return File.Exists(path) ? path : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Key(string id, string version) => id.ToLower() + "/" + VersionKey(version);

        private static string VersionKey(string version)
        {
            try
            {
                return ManifestValidation.ValidateVersion(version);
            }
            catch (ManifestValidationError)
            {
                return version;
            }
        }

        private void Import(string dir, IEnumerable<string> files)
        {
            var manifest = JsonData<Manifest>.DeserializeFromFile(Path.Combine(dir, Manifest.MANIFEST_FILENAME), false, false);
            ManifestValidation.ValidateManifest(manifest);
            var specialFiles = ManifestHelpers.GetSpecialFilesFromManifest(manifest);
            var packageHasher = new PackageHasher();
            var fileList = new List<PackageFile>();

            foreach (var file in files)
            {
                var hash = HashHelpers.GetSha1HashFromFile(file);
                var storeFile = Path.Combine(StoreDir, HashHelpers.GetHexFilename(hash) + ".zip");
                if (!File.Exists(storeFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(storeFile));
                    CompressUtils.CreateEntryFromFile(file, storeFile, Path.GetFileName(file));
                }

                var destination = Path.GetRelativePath(dir, file);
                var packageFile = new PackageFile
                {
                    Hash = HashHelpers.GetBase64Encoded(hash),
                    Destination = destination,
                    Size = new FileInfo(file).Length,
                    CompressedSize = new FileInfo(storeFile).Length,
                    CompressedHash = HashHelpers.GetBase64Encoded(HashHelpers.GetSha1HashFromFile(storeFile)),
                    Prefetch = specialFiles.Prefetch.Contains(destination.ToLower()),
                    Store = specialFiles.Store.Contains(destination.ToLower()),
                };
                fileList.Add(packageFile);
                packageHasher.Add(packageFile.Destination, packageFile.Hash);
            }

            var id = manifest.Id.ToLower();
            _manifests[Key(id, manifest.Version)] = manifest;
            _fileLists[Key(id, manifest.Version)] = fileList;

            if (!SourceList.Packages.ContainsKey(id))
                SourceList.Packages[id] = new List<PackageVersion>();
            SourceList.Packages[id].Add(new PackageVersion
            {
                AlwaysUpdateDependencies = manifest.AlwaysUpdateDependencies,
                DateTime = DateTime.UtcNow,
                Hash = packageHasher.GetHash(),
                Dependencies = manifest.Dependencies,
                Id = id,
                Instance = manifest.Instance,
                Name = string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.Name : manifest.DisplayName,
                NormalizedVersion = manifest.GetVersion().ToNormalizedString(),
                Version = manifest.Version,
                SubstituteFor = manifest.SubstituteFor
            });
        }
    }
}

using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace PackageServer
{
    /// <summary>
    /// The packages the server holds: every package folder or zip under the data folder's
    /// "packages" folder, imported by the client's own FilePackageSource (manifest validation,
    /// file hashes, one zip per file named by its hash, the package hash), plus the compressed
    /// size and hash of each stored zip, which a local import leaves empty.
    /// </summary>
    public class PackageStore
    {
        private readonly FilePackageSource _source;
        private readonly FileStorage _storage;
        private readonly Dictionary<string, Manifest> _manifests = new Dictionary<string, Manifest>();
        private readonly Dictionary<string, string> _compressedHashes = new Dictionary<string, string>();

        public PackageStore(string packagesDir, string workDir)
        {
            var storeDir = Path.Combine(workDir, "files");
            _storage = new FileStorage(storeDir);
            _source = new FilePackageSource(new PackageRegistry(Path.Combine(workDir, "registry")), storeDir);
            SourceList.Timestamp = DateTime.UtcNow;
            if (!Directory.Exists(packagesDir))
                return;

            foreach (var path in Directory.GetDirectories(packagesDir).Concat(Directory.GetFiles(packagesDir, "*.zip")).OrderBy(p => p))
            {
                var manifest = _source.Add(path);
                _manifests[Key(manifest.Id, manifest.Version)] = manifest;
                foreach (var file in _source.GetFileList(manifest.Id, manifest.GetVersion()))
                {
                    var storedFile = GetStoredFile(file.Hash);
                    file.CompressedSize = new FileInfo(storedFile).Length;
                    file.CompressedHash = _compressedHashes[storedFile] = HashHelpers.GetBase64Encoded(HashHelpers.GetSha1HashFromFile(storedFile));
                }
            }
        }

        public SourceList SourceList => _source.GetSourceList();

        public Manifest GetManifest(string id, string version) => _manifests.GetValueOrDefault(Key(id, version));

        public List<PackageFile> GetFileList(string id, string version) =>
            SemanticVersion.TryParse(version, out var semanticVersion) ? _source.GetFileList(id.ToLower(), semanticVersion) : null;

        /// <summary>
        /// The stored zip of a file, by the file's base64 hash; null when the server has no such file.
        /// </summary>
        public string GetStoredFile(string hash)
        {
            try
            {
                var path = _storage.GetFileStoragePath(hash);
                return File.Exists(path) ? path : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The hash of a stored zip (a path GetStoredFile gave), as worked out at import.
        /// </summary>
        public string GetCompressedHash(string storedFile) => _compressedHashes[storedFile];

        private static string Key(string id, string version) =>
            id.ToLower() + "/" + (SemanticVersion.TryParse(version, out var semanticVersion) ? semanticVersion.ToNormalizedString() : version);
    }
}

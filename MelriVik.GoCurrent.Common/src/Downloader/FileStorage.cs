using System.IO;
using System.IO.Compression;
using System.Linq;
using MelriVik.GoCurrent.Common.Files;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// Files stored as "&lt;dir&gt;\&lt;first two hex chars&gt;\&lt;other 38 hex chars&gt;.zip" after the
    /// SHA-1 hash of their content, each a zip holding the one file.
    /// </summary>
    public class FileStorage : IFileStorage
    {
        private readonly string _dir;

        public FileStorage(string dir)
        {
            _dir = dir;
        }

        public bool ExistsInStorage(string hash)
        {
            return File.Exists(GetFileStoragePath(hash));
        }

        public string GetFileStoragePath(string hash)
        {
            return Path.Combine(_dir, HashHelpers.GetHexFilenameFromBase64(hash) + ".zip");
        }

        public void Extract(DownloadRequest request)
        {
            using (var archive = ZipFile.OpenRead(GetFileStoragePath(request.Hash)))
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(request.Destination));
                Directory.CreateDirectory(directory);
                archive.Entries.First().ExtractToFile(request.Destination, true);
            }
        }
    }
}

/*
 * Turns a package file into a DownloadRequest for a server. It picks the extraction path and
 * rejects destinations that resolve outside the output directory.
 */
using System;
using System.IO;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public static class DownloaderExtensions
    {
        public static DownloadRequest ToDownloadRequest(this PackageFile packageFile, IServerInstance serverInstance, string outputDir = null, string outputPath = null) {
            // An explicit outputPath wins without any check. Otherwise a destination is built only
            // when both outputDir and the file's destination are set. A null result leaves the
            // file stored but not extracted.
            return new DownloadRequest {
                CompressedHash = packageFile.CompressedHash,
                CompressedSize = packageFile.CompressedSize,
                Destination = outputPath ?? (outputDir != null && packageFile.Destination != null ? CombineWithinDir(outputDir, packageFile.Destination) : null),
                Hash = packageFile.Hash,
                ServerInstance = serverInstance
            };
        }

        private static string CombineWithinDir(string outputDir, string destination) {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(outputDir) ? "." : outputDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // GetFullPath collapses ".." segments. For example, output C:\out with destination
            // ..\x resolves to C:\x and is rejected, while a\b.txt gives C:\out\a\b.txt.
            var fullPath = Path.GetFullPath(Path.Combine(basePath + Path.DirectorySeparatorChar, destination));
            if (!fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) &&
                !fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new ManifestValidationError("Package file destination \"" + destination + "\" is outside of the output directory \"" + outputDir + "\".");
            }
            // The returned path is built from the original outputDir, not from the resolved full
            // path.
            return Path.Combine(outputDir, destination);
        }
    }
}

/*
 * Downloads one file at a time into storage through a subclass's GetFile, with Download as the
 * entry point. Download registers a progress record, calls DownloadToPartFile in a loop that
 * ShouldRedownload may repeat, then moves the part file into place or drops it when the stored
 * file already exists. DownloadToPartFile resumes from the part file's length, writes at the
 * offset the server answers with, and checks size and hash. A failed check truncates the part
 * file, so the next try starts from nothing. The _inProgress map, shared by all calls, lets
 * GetSize sum bytes per bag or overall while downloads run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// Downloads a file into "&lt;storage path&gt;.part", resuming from what is already there, checks
    /// its size and compressed hash, and then moves it to its storage path. The open part file
    /// is locked, so another process fetching the same file gets a sharing violation.
    /// </summary>
    public abstract class FileDownloaderAbstract : IFileDownloader
    {
        /// <summary>
        /// The filter allows a retry after failures on attempts 0, 1 and 2, so there are at most
        /// four tries; the fourth failure propagates.
        /// </summary>
        private const int MaxRedownloads = 3;

        private readonly IFileStorage _fileStorage;
        /// <summary>
        /// Keyed by a new CurrentDownload per call, so two downloads of the same hash get separate
        /// entries; the value is the bag that GetSize(bag) filters on.
        /// </summary>
        private readonly ConcurrentDictionary<CurrentDownload, BagDownloader> _inProgress = new ConcurrentDictionary<CurrentDownload, BagDownloader>();

        protected FileDownloaderAbstract(IFileStorage fileStorage)
        {
            _fileStorage = fileStorage;
        }

        public abstract bool IsServerSupported(IServerInstance serverInstance);

        /// <summary>
        /// Asks the server for the file from alreadyDownloadedSize on.
        /// </summary>
        protected abstract Task<FileDownloaderStream> GetFile(string hash, long compressedSize, CurrentDownload currentDownload,
            IServerInstance serverInstance, long alreadyDownloadedSize, CancellationToken cancellationToken);

        /// <summary>
        /// Whether a failed download is tried again, and how; null gives up.
        /// </summary>
        protected virtual RedownloadTypes? ShouldRedownload(Exception e, IServerInstance serverInstance)
        {
            // With this default, every failure propagates on the first try.
            return null;
        }

        public long GetSize(BagDownloader bagDownloader)
        {
            // Only files still running count, because Download removes its entry in finally.
            return _inProgress.Where(d => d.Value == bagDownloader).Sum(d => d.Key.Size);
        }

        public long GetSize()
        {
            return _inProgress.Keys.Sum(d => d.Size);
        }

        public async Task Download(CancellationToken cancellationToken, DownloadRequest request, BagDownloader bagDownloader)
        {
            var storagePath = _fileStorage.GetFileStoragePath(request.Hash);
            // The part file sits beside its target, so the File.Move below stays within one
            // folder.
            var partPath = storagePath + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(storagePath));

            var currentDownload = new CurrentDownload();
            // Registered before the first try and removed in finally, whether the download
            // succeeds, fails or is cancelled.
            _inProgress[currentDownload] = bagDownloader;
            try
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        await DownloadToPartFile(partPath, request, currentDownload, cancellationToken).ConfigureAwait(false);
                        break;
                    }
                    catch (Exception e) when (!(e is OperationCanceledException) && attempt < MaxRedownloads &&
                                              ShouldRedownload(e, request.ServerInstance) is RedownloadTypes type)
                    {
                        // Deleting makes the next try see length 0 and ask from byte 0; other
                        // retry types keep the bytes and resume. Cancellation, or a null from
                        // ShouldRedownload, lets the exception propagate.
                        if (type == RedownloadTypes.InvalidRange)
                        {
                            File.Delete(partPath);
                        }
                    }
                }

                // Another download may have stored the same hash meanwhile; File.Move would throw
                // on an existing target, so the part file is dropped instead.
                if (File.Exists(storagePath))
                {
                    File.Delete(partPath);
                }
                else
                {
                    File.Move(partPath, storagePath);
                }
            }
            finally
            {
                _inProgress.TryRemove(currentDownload, out _);
            }
        }

        private async Task DownloadToPartFile(string partPath, DownloadRequest request, CurrentDownload currentDownload, CancellationToken cancellationToken)
        {
            string compressedHash;
            using (var file = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // The bytes left by an earlier try give the resume offset; 4,194,304 bytes on disk
                // ask the server for content from that byte on.
                var alreadyDownloaded = file.Length;
                currentDownload.Size = alreadyDownloaded;
                var fileStream = await GetFile(request.Hash, request.CompressedSize, currentDownload, request.ServerInstance,
                    alreadyDownloaded, cancellationToken).ConfigureAwait(false);

                // The server says where its content starts; 0 means it sent the whole file.
                file.SetLength(fileStream.FileSize);
                // A server offset of 0 against a 5,000-byte part file truncates it and rewrites
                // from byte 0.
                file.Position = fileStream.FileSize;
                currentDownload.Size = fileStream.FileSize;

                // Size is advanced only by the stream loop below, not on this path.
                if (fileStream.CopyToAsync != null)
                {
                    await fileStream.CopyToAsync(file).ConfigureAwait(false);
                }
                else
                {
                    using (var stream = fileStream.Stream)
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await file.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            currentDownload.Size += read;
                        }
                    }
                }

                // A hash sent by the server takes precedence over the one in the request.
                compressedHash = fileStream.CompressedHash ?? request.CompressedHash;

                // A CompressedSize of 0 or less skips the size check.
                if (request.CompressedSize > 0 && file.Length != request.CompressedSize)
                {
                    var length = file.Length;
                    // Truncating keeps a retry from resuming onto bytes that failed the check.
                    file.SetLength(0);
                    throw new GoCurrentException($"File \"{request.Hash}\" has {length} bytes, {request.CompressedSize} were expected.");
                }

                if (!string.IsNullOrEmpty(compressedHash))
                {
                    // The hash covers the whole file, resumed bytes included, so reading starts at
                    // 0.
                    file.Position = 0;
                    var actualHash = HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(file));
                    if (actualHash != compressedHash.TrimEnd('='))
                    {
                        file.SetLength(0);
                        throw new GoCurrentException($"File \"{request.Hash}\" does not match its compressed hash \"{compressedHash}\".");
                    }
                }
            }
        }
    }
}

/*
 * Fetches stored files from a server over the WCF file contract for the downloader base class.
 * Each request gets a channel from the connection provider and asks for the file by hash from a
 * start byte. The reply stream is returned inside a FileDownloaderStream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class WcfFileDownloader : FileDownloaderAbstract, IDisposable
    {
        private readonly IWcfConnectionProvider _connectionProvider;

        public WcfFileDownloader(IWcfConnectionProvider connectionProvider, IFileStorage fileStorage) :
            base(fileStorage)
        {
            _connectionProvider = connectionProvider;
        }

        /// <summary>
        /// Disposing the downloader also disposes the connection provider it was given, so that
        /// provider cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            _connectionProvider.Dispose();
        }


        public override bool IsServerSupported(IServerInstance serverInstance)
        {
            return _connectionProvider.IsServerSupported(serverInstance);
        }


        /// <summary>
        /// alreadyDownloadedSize is sent as StartByte, so a partly stored file is resumed from its current
        /// length. For example, 4096 stored bytes means the request starts at byte 4096.
        /// </summary>
        protected override async Task<FileDownloaderStream> GetFile(string hash, long compressedSize,
            CurrentDownload currentDownload, IServerInstance serverInstance,
            long alreadyDownloadedSize, CancellationToken cancellationToken)
        {
            var channel = _connectionProvider.GetChannel<IFileContract>(serverInstance);
            // The blocking WCF call runs on the thread pool; the token can stop the task only
            // before it starts and does not interrupt a call already in progress.
            var response = await System.Threading.Tasks.Task.Run(() => channel.Execute(c => c.GetFile(new Messages.FileRequestMessage
                {
                    Hash = hash,
                    StartByte = alreadyDownloadedSize
                })), cancellationToken)
                .ConfigureAwait(false);

            // When the file is missing on the server, the download ends with a GoCurrentException
            // naming the hash and the server Guid.
            if (!response.FileExists)
            {
                throw new GoCurrentException($"File \"{hash}\" does not exists on server \"{serverInstance.Guid}\".");
            }

            // The returned FileSize is the requested start offset, not the length of the reply.
            return new FileDownloaderStream
            {
                FileSize = alreadyDownloadedSize,
                Stream = response.File,
                Hash = hash,
                CompressedHash = response.CompressedHash
            };
        }
    }
}

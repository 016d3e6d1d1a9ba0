/*
 * Builds a Downloader over a FileStorage rooted at the given folder, with a single
 * WcfFileDownloader that shares that same storage instance, plus the cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public static class DownloaderHelpers
    {
        public static Downloader GetDownloader(string fileStorageDir,
            CancellationToken cancellationToken, IWcfConnectionProvider wcfConnectionProvider)
        {
            var fileStorage = new FileStorage(fileStorageDir);
            return new Downloader(fileStorage, new List<IFileDownloader>
            {
                new WcfFileDownloader(wcfConnectionProvider, fileStorage)
            }, cancellationToken);
        }
    }
}

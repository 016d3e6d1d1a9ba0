/*
 * Builds a Downloader over one FileStorage rooted at fileStorageDir and gives it two downloaders,
 * one WCF-based and one REST-based, each taking its connection provider from the supplied
 * connection bucket, along with the caller's cancellation token.
 */
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Downloader;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelriVik.GoCurrent.Client.Common.Downloader
{
    public static class ClientDownloaderHelpers
    {
        public static MelriVik.GoCurrent.Common.Downloader.Downloader GetDownloader(string fileStorageDir, CancellationToken cancellationToken, MelriVik.GoCurrent.Common.Servers.ConnectionBucket.ConnectionBucket connectionBucket)
        {
            // This single storage instance goes both to each downloader and to the Downloader, so
            // they all read and write the same directory.
            var fileStorage = new FileStorage(fileStorageDir);

            return new MelriVik.GoCurrent.Common.Downloader.Downloader(fileStorage, new List<IFileDownloader>
            {
                new WcfFileDownloader(connectionBucket.GetProvider<IWcfConnectionProvider>(), fileStorage),
                new RestFileDownloader(connectionBucket.GetProvider<IRestConnectionProvider>(), fileStorage)
            }.Where(i => i != null).ToList(),
                cancellationToken);
        }
    }
}

using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// Fetches package files from one kind of server into the file storage.
    /// </summary>
    public interface IFileDownloader
    {
        bool IsServerSupported(IServerInstance serverInstance);

        Task Download(CancellationToken cancellationToken, DownloadRequest request, BagDownloader bagDownloader);

        /// <summary>
        /// Bytes fetched so far of the files of this bag still in progress.
        /// </summary>
        long GetSize(BagDownloader bagDownloader);

        /// <summary>
        /// Bytes fetched so far of all files still in progress.
        /// </summary>
        long GetSize();
    }
}

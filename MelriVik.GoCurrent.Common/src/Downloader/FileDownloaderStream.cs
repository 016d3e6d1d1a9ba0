using System;
using System.IO;
using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// A server's answer to a file request. FileSize is the offset the content starts at (0: the
    /// whole file). The content comes either as Stream or through CopyToAsync.
    /// </summary>
    public class FileDownloaderStream
    {
        public long FileSize { get; set; }
        public Stream Stream { get; set; }
        public Func<Stream, Task> CopyToAsync { get; set; }
        public string Hash { get; set; }
        public string CompressedHash { get; set; }
    }

    /// <summary>
    /// Progress of one file: bytes fetched so far.
    /// </summary>
    public class CurrentDownload
    {
        public long Size { get; set; }
    }

    /// <summary>
    /// Why a failed download is started again.
    /// </summary>
    public enum RedownloadTypes
    {
        /// <summary>
        /// The storage access expired and was renewed; the partial file is kept.
        /// </summary>
        AzureStorageReAuthentication,

        /// <summary>
        /// The requested offset was refused; the download starts again from byte 0.
        /// </summary>
        InvalidRange
    }
}

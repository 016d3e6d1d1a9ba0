/*
 * Describes one file to fetch by hash from a given server, with its compressed size and an
 * optional extraction destination.
 */
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class DownloadRequest
    {
        public string Hash { get; set; }
        public string CompressedHash { get; set; }
        /// <summary>
        /// A null or whitespace destination means the file is stored but never extracted.
        /// </summary>
        public string Destination { get; set; }
        public long CompressedSize { get; set; }
        public IServerInstance ServerInstance { get; set; }
    }
}

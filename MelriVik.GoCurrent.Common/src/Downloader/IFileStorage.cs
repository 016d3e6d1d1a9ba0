namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// The local store of downloaded package files, keyed by file hash.
    /// </summary>
    public interface IFileStorage
    {
        bool ExistsInStorage(string hash);

        /// <summary>
        /// Writes the stored file to request.Destination; throws when it is not in storage.
        /// </summary>
        void Extract(DownloadRequest request);

        string GetFileStoragePath(string hash);
    }
}

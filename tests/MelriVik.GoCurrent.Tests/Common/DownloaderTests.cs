/*
 * Checks that Downloader.WhenDownloaded also waits for bags added just before it is called. A stub
 * file downloader waits 200 ms per file and records each hash it finishes. Two requests are added
 * in separate bags, and the test expects both hashes, in the order they were added, plus a total
 * count of two.
 */
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Models;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class DownloaderTests
{
    /// <summary>
    /// Takes a while for each file and records its hash.
    /// </summary>
    private class SlowFileDownloader : IFileDownloader
    {
        /// <summary>
        /// Downloads may finish on different threads, so additions to this list are locked.
        /// </summary>
        public List<string> Downloaded { get; } = new List<string>();

        public bool IsServerSupported(IServerInstance serverInstance) => true;

        public async Task Download(CancellationToken cancellationToken, DownloadRequest request, BagDownloader bagDownloader)
        {
            // Honours cancellation while it waits.
            await Task.Delay(200, cancellationToken);
            lock (Downloaded) Downloaded.Add(request.Hash);
        }

        public long GetSize(BagDownloader bagDownloader) => 0;

        public long GetSize() => 0;
    }

    [Fact]
    public async Task WhenDownloaded_WaitsForBagsAddedJustBefore()
    {
        using var dir = new TempDir();
        // Hashes are the Base64 form of the SHA-1 of the text.
        string H(string content) => HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(content));
        var fileDownloader = new SlowFileDownloader();
        var downloader = new Downloader(new FileStorage(dir.File("storage")), new List<IFileDownloader> { fileDownloader }, CancellationToken.None);
        downloader.Add(new[] { new DownloadRequest { Hash = H("first"), ServerInstance = new ServerInstance() } }, "first");
        downloader.Add(new[] { new DownloadRequest { Hash = H("second"), ServerInstance = new ServerInstance() } }, "second");

        // Returns only after both bags have finished, even though the second was added just before
        // the call.
        await downloader.WhenDownloaded();

        Assert.Equal(new[] { H("first"), H("second") }, fileDownloader.Downloaded);
        Assert.Equal(2, downloader.GetTotalDownloadedFiles());
    }
}

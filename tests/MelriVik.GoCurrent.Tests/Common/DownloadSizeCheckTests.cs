/*
 * Checks that DownloadSizeCheck counts files that are only cached in the storage directory, with
 * no destination. A single file of 2^49 compressed bytes is far larger than any drive, so
 * CheckSize throws DiskSpaceException.
 */
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class DownloadSizeCheckTests
{
    [Fact]
    public void CheckSize_WithoutDestinationStillChecksStorageDrive()
    {
        using var dir = new TempDir();
        var sizeCheck = new DownloadSizeCheck(dir.File("storage"));
        // Files only cached in storage, far larger than any drive.
        sizeCheck.AddFiles(new[] { new PackageFile { Hash = "h", CompressedSize = 1L << 49 } }).ToList();

        // Only the storage drive's space is involved here, since the file has no destination.
        Assert.Throws<DiskSpaceException>(() => sizeCheck.CheckSize());
    }
}

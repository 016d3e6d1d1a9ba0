/*
 * Tests storage and download helpers. It covers order-free package hashing and hex file names,
 * compression and encryption round trips, and merging a delta source list into its on-disk cache.
 * It also covers FileRegistry storage and JSON error reporting, and lock files. A downloader test
 * serves zips from memory through a FileDownloaderAbstract subclass that records the offset of
 * each request. It resumes from a partial file, extracts files to their destinations, and refuses
 * files whose size or compressed hash do not match.
 */
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.FileRegistry;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Common.Utils;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class FilesTests
{
    [Fact]
    public void Hashing_PackageHashIsOrderFreeAndHexNamesRoundTrip()
    {
        var a = new PackageHasher();
        a.Add("a.txt", "h1");
        a.Add("b.txt", "h2");
        var b = new PackageHasher();
        b.Add("b.txt", "h2");
        b.Add("a.txt", "h1");
        // Adding the same files in a different order gives the same package hash.
        Assert.Equal(a.GetHash(), b.GetHash());

        var hash = HashHelpers.GetSha1Hash("content");
        // Turns a SHA-1 hash into a Base64 string, then into a hex file name with a .zip
        // extension.
        var hexName = HashHelpers.GetHexFilenameFromBase64(HashHelpers.GetBase64Encoded(hash)) + ".zip";
        // Built with this platform's separator, read back whichever separator it holds.
        Assert.Equal(hash, HashHelpers.ConvertHexFilenameToBytes(Path.Combine("storage", hexName)));
    }

    [Fact]
    public void CompressionAndEncryption_RoundTrip()
    {
        // The non-ASCII letters check that the text round-trips through compression.
        Assert.Equal("some text ÆØÅ", WcfUtil.Decompress(WcfUtil.Compress("some text ÆØÅ")));
        var cipher = EncryptionHelper.Encrypt("secret", "pass");
        // The cipher text does not contain the plain text.
        Assert.DoesNotContain("secret", cipher);
        Assert.Equal("secret", EncryptionHelper.Decrypt(cipher, "pass"));
    }

    [Fact]
    public void SourceListService_MergesDeltaIntoCache()
    {
        using var dir = new TempDir();
        PackageVersion V(string id, string v) => new PackageVersion { Id = id, Version = v, NormalizedVersion = v };
        var service = new SourceListService(dir.Path, "host", 80);
        // The first update is a full list holding versions 1.0.0 and 2.0.0 of package a.
        service.Update(new SourceList { Timestamp = new DateTime(2024, 1, 1), Packages = { ["a"] = new List<PackageVersion> { V("a", "1.0.0"), V("a", "2.0.0") } } });
        // The delta removes a 2.0.0, adds a 0.5.0 and a new package b, and carries a later
        // timestamp.
        service.Update(new SourceList
        {
            IsDelta = true, Timestamp = new DateTime(2024, 1, 2),
            Deleted = { V("a", "2.0.0") },
            Packages = { ["a"] = new List<PackageVersion> { V("a", "0.5.0") }, ["b"] = new List<PackageVersion> { V("b", "1.0.0") } }
        });
        // A new service over the same directory reads the merged list from disk.
        var cached = new SourceListService(dir.Path, "host", 80).GetSourceList();
        // What remains of a is 0.5.0 and 1.0.0, in ascending order.
        Assert.Equal(new[] { "0.5.0", "1.0.0" }, cached.Packages["a"].Select(v => v.Version));
        Assert.Single(cached.Packages["b"]);
        Assert.Equal(new DateTime(2024, 1, 2), cached.Timestamp);
        // The cache keeps one file under SourceListCache/host/80.
        Assert.Single(Directory.GetFiles(dir.File("SourceListCache", "host", "80")));
    }

    [Fact]
    public void FileRegistry_StoresAndListsEntriesAndLocksFiles()
    {
        using var dir = new TempDir();
        // The key selector stores each entry at inst/<PackageId>.json under the registry
        // directory.
        using (var registry = new FileRegistry<Dependency>(dir.File("Installed"), d => Path.Combine("inst", d.PackageId + ".json")))
        {
            registry.NewData(new Dependency("base", "1.0")).Save();
        }
        // A file that is not valid JSON is placed beside the good entry.
        File.WriteAllText(dir.File("Installed", "broken.json"), "{");
        using (var registry = new FileRegistry<Dependency>(dir.File("Installed")))
        {
            // A registry opened without a key selector can still read an entry by its relative
            // path.
            Assert.Equal("1.0", registry.GetData(Path.Combine("inst", "base.json")).Data.VersionQuery);
            Assert.Single(registry.GetAll());
            // The broken file is left out of GetAll and reported on its own by file name.
            Assert.Equal("broken.json", registry.GetInstalledPackagesWithJsonErrors().Single().FileName);
        }

        var target = dir.File("locked.json");
        using (new FileLocker(new[] { target }))
        {
            // While the locker is held, a lock file exists beside the target path.
            Assert.True(File.Exists(target + FileLocker.LockExtension));
        }
        // Disposing the locker deletes its lock file.
        Assert.False(File.Exists(target + FileLocker.LockExtension));
    }

    /// <summary>
    /// Serves zipped files from memory, honouring the requested offset.
    /// </summary>
    private class MemoryFileDownloader : FileDownloaderAbstract
    {
        /// <summary>
        /// Zip bytes keyed by the uncompressed content hash.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files;
        /// <summary>
        /// The offset of each request, in the order the downloader made them.
        /// </summary>
        public List<long> Offsets { get; } = new List<long>();

        public MemoryFileDownloader(IFileStorage storage, Dictionary<string, byte[]> files) : base(storage) => _files = files;

        public override bool IsServerSupported(IServerInstance serverInstance) => true;

        protected override Task<FileDownloaderStream> GetFile(string hash, long compressedSize, CurrentDownload currentDownload,
            IServerInstance serverInstance, long alreadyDownloadedSize, CancellationToken cancellationToken)
        {
            // The offset is recorded before any data is returned.
            Offsets.Add(alreadyDownloadedSize);
            var bytes = _files[hash];
            return Task.FromResult(new FileDownloaderStream
            {
                FileSize = alreadyDownloadedSize, Hash = hash,
                Stream = new MemoryStream(bytes, (int)alreadyDownloadedSize, bytes.Length - (int)alreadyDownloadedSize)
            });
        }
    }

    /// <summary>
    /// Writes the text to a file, zips it, and registers the zip bytes under the SHA-1 of the text.
    /// It returns a request that carries the zip's size and hash and a destination under out/.
    /// </summary>
    private static DownloadRequest Zipped(TempDir dir, string name, string content, Dictionary<string, byte[]> served)
    {
        File.WriteAllText(dir.File(name), content);
        var zip = dir.File(name + ".zip");
        CompressUtils.CreateZipFile(zip, dir.File(name), name);
        var hash = HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(content));
        served[hash] = File.ReadAllBytes(zip);
        return new DownloadRequest
        {
            Hash = hash, CompressedSize = served[hash].Length, ServerInstance = new ServerInstance(),
            CompressedHash = HashHelpers.GetBase64Encoded(HashHelpers.GetSha1HashFromFile(zip)),
            Destination = dir.File("out", name)
        };
    }

    [Fact]
    public async Task Downloader_ResumesChecksAndExtractsIntoStorage()
    {
        using var dir = new TempDir();
        var served = new Dictionary<string, byte[]>();
        var first = Zipped(dir, "a.txt", "first file", served);
        var second = Zipped(dir, "b.txt", "second file", served);
        var storage = new FileStorage(dir.File("storage"));
        // Half of the first file is already on disk from an interrupted download.
        Directory.CreateDirectory(Path.GetDirectoryName(storage.GetFileStoragePath(first.Hash)));
        // The first 10 bytes of the first zip sit in a .part file, as if an earlier download had
        // been cut off.
        File.WriteAllBytes(storage.GetFileStoragePath(first.Hash) + ".part", served[first.Hash].Take(10).ToArray());
        var fileDownloader = new MemoryFileDownloader(storage, served);

        var downloader = new Downloader(storage, new List<IFileDownloader> { fileDownloader }, CancellationToken.None);
        downloader.Add(new[] { first, second }, "pkg");
        await downloader.WhenDone();

        Assert.Equal("first file", File.ReadAllText(first.Destination));
        Assert.Equal("second file", File.ReadAllText(second.Destination));
        // The first file is resumed at offset 10, and the second starts from 0.
        Assert.Equal(new long[] { 10, 0 }, fileDownloader.Offsets);
        Assert.Equal(2, downloader.GetTotalDownloadedFiles());
        // The total size counts each zip's full length, including the 10 bytes that were already
        // on disk.
        Assert.Equal(served.Values.Sum(b => (long)b.Length), downloader.GetTotalDownloadedSize());

        // A file of the wrong size or hash never reaches storage.
        var third = Zipped(dir, "c.txt", "third file", served);
        // A compressed size one byte larger than the served zip must fail.
        third.CompressedSize += 1;
        var failing = new Downloader(storage, new List<IFileDownloader> { fileDownloader }, CancellationToken.None);
        failing.Add(new[] { third });
        await Assert.ThrowsAsync<GoCurrentException>(() => failing.WhenDone());
        third.CompressedSize -= 1;
        // The size is put back, but the compressed hash of another zip is used, which must also
        // fail.
        third.CompressedHash = second.CompressedHash;
        failing = new Downloader(storage, new List<IFileDownloader> { fileDownloader }, CancellationToken.None);
        failing.Add(new[] { third });
        await Assert.ThrowsAsync<GoCurrentException>(() => failing.WhenDone());
        // After both failures, the third file is still not in storage.
        Assert.False(storage.ExistsInStorage(third.Hash));
    }
}

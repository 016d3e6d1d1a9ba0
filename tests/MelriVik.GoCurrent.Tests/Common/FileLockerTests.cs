using MelriVik.GoCurrent.Common.FileRegistry;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class FileLockerTests
{
    [Fact]
    public void Constructor_ReleasesEarlierPathsWhenALaterOneIsLocked()
    {
        using var dir = new TempDir();
        var first = dir.File("a.json");
        var second = dir.File("b.json");
        using (new FileStream(second + FileLocker.LockExtension, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            Assert.Throws<FileLockedException>(() => new FileLocker(new[] { first, second }));
        }

        // The lock taken on the first path was given up and its lock file removed.
        Assert.False(File.Exists(first + FileLocker.LockExtension));
    }
}

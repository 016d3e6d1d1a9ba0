using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;
using MelriVik.Libraries.Logger;
using Xunit;

// SODebug, Log.Instance and the cmdlets' client state are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelriVik.GoCurrent.Tests.Common;

public class ServicesTests
{
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task TaskQueue_StartsInOrderWithinItsConcurrency(int concurrency)
    {
        var queue = new TaskQueue(concurrency);
        var started = new List<int>();
        int running = 0, maxRunning = 0;
        var tasks = Enumerable.Range(0, 6).Select(i => queue.Enqueue(async token =>
        {
            lock (started)
            {
                started.Add(i);
                maxRunning = Math.Max(maxRunning, ++running);
            }
            await Task.Delay(20, token);
            lock (started) running--;
            return i;
        })).ToList();
        Assert.Equal(Enumerable.Range(0, 6), await Task.WhenAll(tasks));
        if (concurrency == 1) Assert.Equal(Enumerable.Range(0, 6), started);
        Assert.Equal(concurrency, maxRunning);
    }

    [Fact]
    public void SODebug_WritesLogFileUnderDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gc-sodebug-" + Guid.NewGuid().ToString("N"));
        Assert.True(SODebug.Init(0, 0, 7, false, dir));
        SODebug.WriteDbg(DebugLevel.Main, "main line");
        // Log goes through SODebugAdapter, which maps Informational to Main.
        Log.Instance.Info("info line");
        Assert.StartsWith(Path.Combine(dir, "Log"), SODebug.LastFilePath);
        using var reader = new StreamReader(new FileStream(SODebug.LastFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var text = reader.ReadToEnd();
        Assert.Contains("main line", text);
        Assert.Contains("info line", text);
    }

    [Fact]
    public void PatRepository_KeepsCredentialsEncryptedInOneFile()
    {
        using var dir = new TempDir();
        var server = Guid.NewGuid();
        new PatServiceCredentialRepository(dir.File("AccessTokens.dat")).Add(server, "user@x", "token-123");
        var reader = new PatServiceCredentialRepository(dir.File("AccessTokens.dat"));
        Assert.Equal("token-123", reader.Get(server).Password);
        Assert.DoesNotContain("token-123", File.ReadAllText(dir.File("AccessTokens.dat")));
        Assert.Null(new PatServiceCredentialRepository(dir.File("Other.dat")).Get(server));
        reader.Remove(server);
        Assert.Null(new PatServiceCredentialRepository(dir.File("AccessTokens.dat")).Get(server));
    }

    [Fact]
    public void AuthCache_TracksServersAndTokens()
    {
        var cache = new ServersAuthCacheService(new PatServiceCredentialRepository(Path.GetTempFileName()));
        Guid open = Guid.NewGuid(), closed = Guid.NewGuid();
        cache.AddServer(open, new[] { AuthenticationTypeEnum.None });
        cache.AddServer(closed, new[] { AuthenticationTypeEnum.Microsoft });
        Assert.True(cache.ContainsServer(open) && !cache.RequiresAuthentication(open) && cache.RequiresAuthentication(closed));
        cache.SetToken(closed, "old", DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.False(cache.IsAuthenticated(closed));
        cache.SetToken(closed, "jwt", DateTimeOffset.UtcNow.AddHours(1));
        Assert.True(cache.IsLoggedIn(closed));
        Assert.Equal("jwt", cache.GetToken(closed));
        cache.Logout(closed);
        Assert.False(cache.IsAuthenticated(closed));
    }
}

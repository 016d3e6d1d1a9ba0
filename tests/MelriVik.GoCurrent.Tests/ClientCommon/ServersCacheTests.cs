/*
 * Sets up a client directory beside a test package server that serves a copy of the sample data.
 * The fixture registers the server in Servers.json by URL alone, through the installer's
 * incoming-server processing, then reads the saved file back to learn the Guid it was given. xUnit
 * shares one fixture across all tests of the class. Each test builds its own ServersCache, and the
 * tests that sign in use separate token files so their credentials stay apart. The tests cover
 * source lists and version lookup, personal-token sign-in and storage, package file lists checked
 * against the package hash, and telemetry upload.
 */
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelriVik.GoCurrent.Tests.ClientCommon;

/// <summary>
/// A client directory whose Servers.json gets the package server of stubs/ (sample data) by URL.
/// </summary>
public sealed class ClientServerFixture : IDisposable
{
    public TempDir Dir { get; } = new TempDir();
    public TestPackageServer Server { get; }
    public string ClientDir => Dir.File("client");
    public JsonData<ServersData> ServersData { get; }
    public Guid ServerId { get; }

    public ClientServerFixture()
    {
        Server = new TestPackageServer(TestPackageServer.CopySampleData(Dir.File("data")));
        // Sets the client id header from the client data loaded from ClientDir, before NewCache
        // reads the headers.
        Headers.SetClientId(ClientDataManagement.LoadData(ClientDir).Data.Id);
        ServersData = new JsonData<ServersData>(Path.Combine(ClientDir, "Servers.json"), true);
        // Only a URL is given for the incoming server; the out result is discarded.
        InstallerHelpers.ProcessIncomingServers(ServersData.Data, new[] { new ServerInstance { Url = Server.Url } }, out _);
        ServersData.Save();
        // The file is read back from disk to confirm the save. Assert.Single fails if no server,
        // or more than one, has the test server's URL.
        ServerId = Assert.Single(new JsonData<ServersData>(ServersData.FilePath, false).Data.Servers, s => s.Url == Server.Url).Guid;
    }

    /// <summary>
    /// The tokenStore name chooses the credential file inside ClientDir, so each cache can have its
    /// own token storage.
    /// </summary>
    public ServersCache NewCache(string tokenStore = "AccessTokens.dat") =>
        new(ServersData, ClientDir, Headers.GetHeaders(), null,
            new ServersAuthCacheService(new PatServiceCredentialRepository(Path.Combine(ClientDir, tokenStore))));

    /// <summary>
    /// The server is stopped before the temporary directory holding its data is removed.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Dir.Dispose();
    }
}

/// <summary>
/// One fixture serves every test here, so any state a test writes into ClientDir stays visible to
/// later tests.
/// </summary>
public class ServersCacheTests : IClassFixture<ClientServerFixture>
{
    private readonly ClientServerFixture _fixture;

    public ServersCacheTests(ClientServerFixture fixture) => _fixture = fixture;

    [Fact]
    public void ServerAddedByUrl_GivesThePackagesSourceListAndVersions()
    {
        var cache = _fixture.NewCache();

        var sourceList = cache.GetSourceListForPackage("sample-app");
        // The versions are sorted before comparing, so the order the server returns them in does
        // not matter.
        Assert.Equal(new[] { "1.0.0", "1.1.0" }, sourceList.Packages["sample-app"].Select(v => v.Version).OrderBy(v => v));
        // An unknown package id yields null rather than an exception.
        Assert.Null(cache.GetSourceListForPackage("no-such-package"));
        // An empty exclusion array still finds the single registered server for sample-tools
        // 2.0.0.
        Assert.Equal(_fixture.ServerId, cache.GetServerForPackage("sample-tools", SemanticVersion.Parse("2.0.0"), new Guid[0]));

        using var bucket = cache.NewConnectionBucket();
        var adapter = new SourceListAdapterWithUpdating(cache, bucket);
        // Of the sample-app versions 1.0.0 and 1.1.0, only 1.1.0 meets ">=1.1.0". LastServer then
        // names the server that supplied the candidate.
        Assert.Equal("1.1.0", Assert.Single(adapter.GetCandidates(new Guid[0], "sample-app", VersionQuery.Parse(">=1.1.0"))).Version);
        Assert.Equal(_fixture.ServerId, adapter.LastServer);
    }

    [Fact]
    public void PersonalToken_SignsInAndIsStored_AWrongTokenIsRefused()
    {
        // Uses its own token file "good.dat", so the shared default AccessTokens.dat is left
        // untouched.
        var cache = _fixture.NewCache("good.dat");
        Assert.True(cache.InitializeServer(_fixture.ServerId, cache.NewConnectionBucket(), "sample@example.com", "sample-token", true, false));
        Assert.True(cache.ServersAuthCacheService.IsAuthenticated(_fixture.ServerId));
        // A fresh repository over the same file reads the token back, showing it was written to
        // disk.
        Assert.Equal("sample-token", new PatServiceCredentialRepository(Path.Combine(_fixture.ClientDir, "good.dat")).Get(_fixture.ServerId).Password);
        using (var bucket = cache.NewConnectionBucket())
        {
            // GetMe through the signed-in client returns the email used to sign in.
            Assert.Equal("sample@example.com", cache.GetClientRequired<IServerContract>(_fixture.ServerId, bucket).GetMe().Email);
        }

        // A separate "wrong.dat" keeps the good token saved above from being found for this cache.
        var wrong = _fixture.NewCache("wrong.dat");
        Assert.ThrowsAny<Exception>(() => wrong.InitializeServer(_fixture.ServerId, wrong.NewConnectionBucket(), "sample@example.com", "wrong-token", true, false));
        Assert.False(wrong.ServersAuthCacheService.IsAuthenticated(_fixture.ServerId));
        // A refused token is not stored.
        Assert.Null(wrong.ServersAuthCacheService.PatCredentialsRepository.Get(_fixture.ServerId));
    }

    [Fact]
    public void PackageFileList_IsFetchedFromTheServerAndKeptByPackageHash()
    {
        var cache = _fixture.NewCache();
        var version = cache.GetSourceListForPackage("sample-app").Packages["sample-app"].Single(v => v.Version == "1.0.0");
        using var bucket = cache.NewConnectionBucket();
        // The file list is fetched for the same package and version whose hash came from the
        // source list.
        var files = cache.GetClientRequired<IPackageSourceContract>(_fixture.ServerId, bucket).GetFileList("sample-app", SemanticVersion.Parse("1.0.0"));
        var hasher = new PackageHasher();
        files.ForEach(f => hasher.Add(f.Destination, f.Hash));
        // Hashing each file's destination and hash reproduces the package hash from the source
        // list.
        Assert.Equal(version.Hash, hasher.GetHash());

        var registry = new PackageRegistry(_fixture.ClientDir);
        // A new registry has no file list for that package hash yet.
        Assert.False(registry.TestFileListForPackage(version.Hash));
        registry.SaveFileListForPackage(version.Hash, files);
        // A second registry over the same directory reads the saved list back, which shows it was
        // written to disk.
        Assert.Equal(files.Select(f => f.Hash), new PackageRegistry(_fixture.ClientDir).GetFileListForPackage(version.Hash).Select(f => f.Hash));
    }

    [Fact]
    public void InstallTelemetry_IsSentToTheServer_UnsetTimesAsNull()
    {
        var cache = _fixture.NewCache();
        // DownloadStart is left at DateTime.MinValue to mark it as unset, while the other times
        // are real.
        var telemetry = new InstallTelemetry { Guid = Guid.NewGuid(), Start = DateTime.UtcNow, End = DateTime.UtcNow, DownloadStart = DateTime.MinValue, InstallStart = DateTime.UtcNow };
        telemetry.Packages.Add(new InstallTelemetryPackage { PackageId = "sample-app", PackageVersion = "1.0.0" });
        using (var bucket = cache.NewConnectionBucket())
        {
            cache.GetClientRequired<IPackageSourceContract>(_fixture.ServerId, bucket).SendInstallTelemetry(telemetry);
        }

        // The test server writes each received telemetry record to telemetry/<guid>.json under its
        // data directory.
        var sent = JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Server.DataDir, "telemetry", telemetry.Guid + ".json")));
        // The unset DownloadStart reaches the server as JSON null, while InstallStart arrives as a
        // date.
        Assert.Equal(JTokenType.Null, sent["DownloadStart"].Type);
        Assert.Equal(JTokenType.Date, sent["InstallStart"].Type);
        Assert.Equal("sample-app", (string)sent["Packages"][0]["PackageId"]);
    }
}

/*
 * These tests run the REST clients against the stub package server on a loopback port.
 * RestServerFixture fills a temporary data folder before it starts the server: two rest-app
 * versions, one kept as a folder and one as a zip, a rest-tool that depends on rest-app, a users
 * file with one token, and an installer file. Because of IClassFixture, xUnit builds one fixture,
 * shares it with every test in RestClientTests and disposes it at the end. Each test makes its own
 * HttpClient from the fixture. The downloader test writes into the shared folder under
 * client-files.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.RestClient;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.UpdateService.Common.Rest;
using Newtonsoft.Json;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Rest;

/// <summary>
/// The package server of stubs/ on a free loopback port over a data folder made here: rest-app 1.0.0
/// (a folder), rest-app 1.1.0 (a zip) and rest-tool 1.0.0 depending on rest-app.
/// </summary>
public sealed class RestServerFixture : IDisposable
{
    /// <summary>
    /// The field is static so that the test class can build the installer URL from the fixture
    /// type. It gets a new value on each run and is used for both the installer file name and the
    /// request.
    /// </summary>
    public static readonly Guid InstallerId = Guid.NewGuid();

    public TempDir Dir { get; } = new TempDir();
    public TestPackageServer Server { get; }
    public string Url => Server.Url;

    public RestServerFixture()
    {
        // All data is written before the server is created at the end of the constructor, so the
        // server starts with a complete folder.
        Package(Dir.File("data", "packages", "rest-app-1.0.0"), "rest-app", "1.0.0", "", "one");
        // Version 1.1.0 is built outside data/packages and then zipped into it. That leaves only
        // the zip in the data folder for this version.
        Package(Dir.File("app-1.1.0"), "rest-app", "1.1.0", "", "two");
        ZipFile.CreateFromDirectory(Dir.File("app-1.1.0"), Dir.File("data", "packages", "rest-app-1.1.0.zip"));
        // The dependency text goes inside the Dependencies brackets, so an empty string produces
        // "[]".
        Package(Dir.File("data", "packages", "rest-tool-1.0.0"), "rest-tool", "1.0.0", "{\"PackageId\":\"rest-app\",\"VersionQuery\":\">=1.0.0 <2.0.0\"}", "tool");
        File.WriteAllText(Dir.File("data", "users.json"),
            "[{\"UserId\":\"u1\",\"Email\":\"user@example.com\",\"Enabled\":true,\"Tokens\":[{\"Token\":\"good-token\",\"ExpirationDate\":\"2099-01-01T00:00:00Z\"}]}]");
        Directory.CreateDirectory(Dir.File("data", "installers"));
        File.WriteAllText(Dir.File("data", "installers", InstallerId + ".json"), "{\"Name\":\"tools\",\"Packages\":[{\"PackageId\":\"rest-tool\",\"VersionQuery\":\">=1.0\"}]}");
        Server = new TestPackageServer(Dir.File("data"));
    }

    /// <summary>
    /// Each version's data.txt holds different text. Their SHA-1 hashes therefore differ: "one" is
    /// the file the downloader test asks for, and "two" is the file checked in the zipped version.
    /// </summary>
    private static void Package(string dir, string id, string version, string dependency, string content)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "Manifest.json"), $"{{\"Id\":\"{id}\",\"Name\":\"{id}\",\"Version\":\"{version}\",\"Dependencies\":[{dependency}]}}");
        File.WriteAllText(Path.Combine(dir, "data.txt"), content);
    }

    public HttpClient Http() => Server.Http();

    /// <summary>
    /// The server is stopped before its data folder is deleted.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Dir.Dispose();
    }
}

public class RestClientTests : IClassFixture<RestServerFixture>
{
    private readonly RestServerFixture _server;

    public RestClientTests(RestServerFixture server) => _server = server;

    /// <summary>
    /// SHA-1 of the UTF-8 text, Base64-encoded, which is the same form the server and downloader
    /// use for hashes.
    /// </summary>
    private static string Sha1(string text) => HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(text));

    [Fact]
    public async Task Source_list_holds_every_version_with_its_dependencies()
    {
        var list = await new CustomRestClient(_server.Http()).GetSourceList();

        // The versions are sorted as strings, so "1.0.0" comes before "1.1.0".
        Assert.Equal(new[] { "1.0.0", "1.1.0" }, list.Packages["rest-app"].Select(p => p.Version).OrderBy(v => v));
        // The nested Single calls require rest-tool to have exactly one version with exactly one
        // dependency.
        Assert.Equal("rest-app", Assert.Single(Assert.Single(list.Packages["rest-tool"]).Dependencies).PackageId);
    }

    [Fact]
    public async Task File_list_of_a_version_from_a_zip_has_each_file_hash_and_size()
    {
        // The call asks for "1.1", and the test expects the data of the stored 1.1.0 zip.
        var json = await new CustomRestClient(_server.Http()).GetPackageVersionFiles("rest-app", "1.1");
        var file = JsonConvert.DeserializeObject<PackageVersionFileDtoPagedResult>(json).Data.Single(f => f.FilePath == "data.txt");

        // The size is 3 because "two" is written by File.WriteAllText without a byte order mark.
        Assert.Equal((Sha1("two"), 3L), (file.Hash, file.Size));
        Assert.True(file.CompressedSize > 0);
    }

    [Fact]
    public async Task Downloaded_file_matches_its_hash_also_when_resumed()
    {
        var storage = new FileStorage(_server.Dir.File("client-files"));
        var downloader = new RestFileDownloader(new RestConnectionProvider(null, null), storage);
        var request = new DownloadRequest { Hash = Sha1("one"), ServerInstance = new ServerInstance { Guid = Guid.NewGuid(), Url = _server.Url } };

        await downloader.Download(CancellationToken.None, request, null);
        // Keep the bytes of the finished download, delete the file, and leave only its first 10
        // bytes under the ".part" name. The second download then starts from a partial file.
        var stored = File.ReadAllBytes(storage.GetFileStoragePath(request.Hash));
        File.Delete(storage.GetFileStoragePath(request.Hash));
        File.WriteAllBytes(storage.GetFileStoragePath(request.Hash) + ".part", stored.Take(10).ToArray());
        await downloader.Download(CancellationToken.None, request, null);

        // The stored file is read as a zip with one entry, and that entry's content must hash to
        // the requested hash.
        using var zip = ZipFile.OpenRead(storage.GetFileStoragePath(request.Hash));
        Assert.Equal(request.Hash, HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(zip.Entries.Single().Open())));
    }

    [Fact]
    public async Task Personal_token_signs_in_and_issues_tokens_and_a_wrong_token_is_refused()
    {
        var http = _server.Http();
        // The client shares this HttpClient, so the bearer header set below applies to every later
        // call.
        var client = new RestClient(_server.Url, http);

        var login = await client.AuthenticateTokenAsync("user@example.com", "good-token");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        Assert.Equal("user@example.com", (await client.GetMeAsync()).Email);
        var issued = await client.NewTokenAsync(new PersonalTokenDto { Name = "new", ExpirationDate = DateTimeOffset.UtcNow.AddDays(1) });
        // The new token is checked against the user id "u1", not the email.
        Assert.NotNull((await client.AuthenticateTokenAsync("u1", issued)).Token);

        var refused = await Assert.ThrowsAsync<ApiException>(() => client.AuthenticateTokenAsync("user@example.com", "wrong-token"));
        Assert.Equal(401, refused.StatusCode);
    }

    [Fact]
    public async Task Installer_packages_and_a_missing_package_as_problem_details()
    {
        // The fixture URL ends with '/', and this client is given it without that slash.
        var client = new RestClient(_server.Url.TrimEnd('/'), _server.Http());

        var packages = await client.GetInstallerPackagesAsync(RestServerFixture.InstallerId, 1, 0, null);
        Assert.Equal("rest-tool", Assert.Single(packages.Data).PackageId);

        // An unknown package must come back as a ProblemDetails body whose Status is 404.
        var missing = await Assert.ThrowsAsync<ApiException<ProblemDetails>>(() => client.GetPackageVersionAsync("no-such-package", "1.0.0"));
        Assert.Equal(404, missing.Result.Status);
    }

    [Fact]
    public async Task Install_telemetry_is_recorded_by_the_server()
    {
        var telemetry = new InstallTelemetryDto { Guid = Guid.NewGuid(), Packages = new List<InstallTelemetryPackageDto> { new InstallTelemetryPackageDto { PackageId = "rest-app" } } };

        // The returned id must be the telemetry Guid, and the server stores the record as
        // data/telemetry/{id}.json.
        var id = await new ClientRestClient(_server.Url, _server.Http()).SendInstallTelemetryAsync(telemetry);

        Assert.Equal(telemetry.Guid, id);
        Assert.Contains("rest-app", File.ReadAllText(_server.Dir.File("data", "telemetry", id + ".json")));
    }
}

/*
 * Runs the package engine end to end against a local package server. EngineSetup copies the test
 * packages into a temporary server folder, starts TestPackageServer on it, and builds client
 * settings, client data, a registry and a servers cache inside one TempDir. Its Install goes
 * through PrepareInstall and then InstallAsync for instance Shop. The tests check the reports, the
 * files the scripts write, the registry and the history; the fallback agent tests drive an agent
 * through its execute and result JSON files.
 */
using System.Runtime.CompilerServices;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Engine;

/// <summary>
/// Installs, updates and removes the test packages (TestPackages/packages) served by the stubs/
/// package server; their own scripts run in agents and write into the instance directory.
/// </summary>
public class EngineTests
{
    [Fact]
    public void InstallUpdateAndRemove_RunThePackageScriptsAndRecordTheResults()
    {
        using var setup = new EngineSetup();
        // Instances go under the instances folder set in EngineSetup, one folder per instance
        // name.
        var shop = setup.Dir.File("instances", "Shop");
        var unsent = new InstallTelemetry { Guid = Guid.NewGuid(), ClientVersion = "1.0.0" };
        // A telemetry record left unsent in the client folder before any install; the asserts
        // after the install check that it moves to the server's telemetry folder.
        JsonData<InstallTelemetry>.SerializeToFile(unsent, setup.Dir.File("client", "Telemetry", unsent.Guid + ".json"), true);

        var reports = setup.Install("test-app", "1.0.0");
        Assert.All(reports, r => Assert.False(r.IsError, r.Error?.Message));
        // Reports come dependencies first: test-base, pulled in by test-app, before test-app.
        Assert.Equal(new[] { "test-base", "test-app" }, reports.Select(r => r.PackageContext.Package.Id));
        Assert.Equal("test-app 1.0.0 hello", File.ReadAllText(Path.Combine(shop, "test-app.txt")).Trim());
        Assert.Equal("test-base 1.0.0", File.ReadAllText(Path.Combine(shop, "test-base.txt")).Trim());
        Assert.Equal("test-app 1.0.0 installed", Assert.Single(reports[1].PsMessages).Message);
        Assert.Equal("1.0.0", setup.Registry.GetInstalled("test-base", "Shop").Package.Version);
        Assert.True(File.Exists(setup.Dir.File("server", "telemetry", unsent.Guid + ".json")));
        Assert.False(File.Exists(setup.Dir.File("client", "Telemetry", unsent.Guid + ".json")));
        // 2.0.0 is available while 1.0.0 is installed, so an update is reported.
        Assert.True(setup.Engine().CheckForUpdates(new List<PackageQuery> { new PackageQuery("test-app", VersionQuery.Parse("2.0.0"), "Shop") }));

        // Only test-app changes, so there is one report, an Update whose script sees the version
        // it replaces.
        var update = Assert.Single(setup.Install("test-app", "2.0.0"));
        Assert.Equal(CommandType.Update, update.Command);
        Assert.Equal("test-app 2.0.0 from 1.0.0", File.ReadAllText(Path.Combine(shop, "test-app.txt")).Trim());
        Assert.Equal("2.0.0", setup.Registry.GetInstalled("test-app", "Shop").Package.Version);
        // The Greeting value hello recorded at install is still stored after the update.
        Assert.Equal("hello", setup.Registry.GetInstalled("test-app", "Shop").Parameters["Greeting"]);

        using (var engine = setup.Engine())
        {
            // The wizard's installing page checks the removal's manifests before it starts.
            var instruction = engine.PrepareRemoval(new List<string>(), new List<string> { "Shop" });
            Assert.False(PackageMessageHelpers.CheckIfWindowsUpdateSensitive(instruction));
            var removal = engine.Install(instruction, CancellationToken.None);
            // An empty package list with instance Shop removes the whole instance, test-app before
            // test-base, the reverse of install order.
            Assert.Equal(new[] { "test-app", "test-base" }, removal.Select(r => r.PackageContext.Package.Id));
        }

        // The instance folder itself is deleted, and the registry keeps nothing for Shop.
        Assert.False(Directory.Exists(shop));
        Assert.Empty(setup.Registry.GetInstalledInstance("Shop"));
        // One history entry per package operation: two installs, one update, two removals.
        Assert.Equal(new[] { "Install", "Install", "Update", "Remove", "Remove" }, setup.History.Select(h => h.Process));
    }

    [Fact]
    public void FailingScript_GivesAFailedReportWithTheScriptsMessage_ThenRunsItsRollback()
    {
        using var setup = new EngineSetup();

        var reports = setup.Install("test-fail", "1.0.0");

        // test-fail's install fails with the script's own message, so a Rollback report follows
        // it.
        Assert.Equal(new[] { CommandType.Install, CommandType.Rollback }, reports.Select(r => r.Command));
        Assert.True(reports[0].IsError);
        Assert.Equal("test-fail cannot be installed", reports[0].Error.Message);
        Assert.False(reports[1].IsError, reports[1].Error?.Message);
        // The rollback script ran and wrote into the instance folder, and nothing was registered.
        Assert.Equal("Rollback after test-fail", File.ReadAllText(setup.Dir.File("instances", "Shop", "rollback.txt")).Trim());
        Assert.Null(setup.Registry.GetInstalled("test-fail", "Shop"));
    }

    [Fact]
    public async Task FallbackAgent_RunsTheCommandOfExecuteJsonAndWritesResultJson()
    {
        using var dir = new TempDir();
        EngineSetup.AddPwshToPath();
        var package = Path.Combine(EngineSetup.RepoRoot, "tests", "MelriVik.GoCurrent.Tests", "TestPackages", "packages", "test-base-1.0.0");
        var context = new PackageContext
        {
            Package = new PackageInfo { Id = "test-base", Version = "1.0.0", InstanceName = "Shop" },
            InstanceDirectory = dir.File("Shop")
        };
        // The cache is filled from the package's source folder and its Manifest.json directly.
        context.Cache.TemporaryDirectory = package;
        context.Cache.Manifest = JsonData<Manifest>.DeserializeFromFile(Path.Combine(package, "Manifest.json"));
        var agentDir = Directory.CreateDirectory(dir.File("agent")).FullName;
        // The execute message carries the context, cache, command and payload that the agent reads
        // from ExecuteFilename in agentDir.
        JsonData<FallbackAgentExecuteMessage>.SerializeToFile(new FallbackAgentExecuteMessage
        {
            Cache = context.Cache, PackageContext = context, CommandType = CommandType.Install, Payload = new AgentPayload()
        }, Path.Combine(agentDir, FallbackAgentHandler.ExecuteFilename));

        // The result file is read only after the agent's task completes.
        await IsolatedAgentProvider.StartAgentProcess(null, null, agentDir).Task;

        var report = JsonData<OperationReport>.DeserializeFromFile(Path.Combine(agentDir, FallbackAgentHandler.ResultFilename));
        Assert.False(report.IsError, report.Error?.Message);
        Assert.Equal("test-base 1.0.0 installed", Assert.Single(report.PsMessages).Message);
        Assert.Equal("test-base 1.0.0", File.ReadAllText(dir.File("Shop", "test-base.txt")).Trim());
    }

    [Fact]
    public async Task FallbackAgent_DisposedWhileItsAgentRuns_StopsItWithoutThrowing()
    {
        using var dir = new TempDir();
        EngineSetup.AddPwshToPath();
        var context = new PackageContext { Package = new PackageInfo { Id = "test-base", Version = "1.0.0" } };
        var handler = new FallbackAgentHandler();

        // Execute is started but not awaited, so Dispose comes while the agent runs.
        var run = handler.Execute(context, CommandType.Install, new AgentPayload());
        handler.Dispose();

        // Dispose returned normally; the pending run ends with an exception of any type.
        await Assert.ThrowsAnyAsync<Exception>(() => run);
    }

    /// <summary>
    /// A client directory and the package server, serving a copy of the test packages.
    /// </summary>
    private sealed class EngineSetup : IDisposable
    {
        private readonly TestPackageServer _server;
        /// <summary>
        /// The same id goes into server.json, the client's server list and each query's Servers,
        /// tying them together.
        /// </summary>
        private readonly Guid _serverId = Guid.NewGuid();
        private readonly JsonData<ClientSettings> _settings;
        private readonly JsonData<ClientData> _clientData;
        private readonly ServersCache _serversCache;

        public TempDir Dir { get; } = new TempDir();
        public PackageRegistry Registry { get; }
        /// <summary>
        /// A view of the client data's history list, read after the engine has written to it.
        /// </summary>
        public List<PackageHistory> History => _clientData.Data.InstalledPackagesHistory;

        public static string RepoRoot { get; } = FindRepoRoot();

        public EngineSetup()
        {
            AddPwshToPath();
            // Each package folder's top-level files are copied; subfolders are not.
            foreach (var package in Directory.GetDirectories(Path.Combine(RepoRoot, "tests", "MelriVik.GoCurrent.Tests", "TestPackages", "packages")))
            {
                var copy = Directory.CreateDirectory(Dir.File("server", "packages", Path.GetFileName(package))).FullName;
                foreach (var file in Directory.GetFiles(package))
                {
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                }
            }

            File.WriteAllText(Dir.File("server", "server.json"), $"{{\"Name\":\"test\",\"ServerId\":\"{_serverId}\"}}");
            _server = new TestPackageServer(Dir.File("server"));

            var client = Dir.File("client");
            // The client id is set process-wide before the headers are read below.
            Headers.SetClientId(Guid.NewGuid());
            _settings = new JsonData<ClientSettings>(Path.Combine(client, "ClientSettings.json"), true);
            _settings.Data.FileStorageDirectory = Dir.File("files");
            _settings.Data.InstancesInstallDir = Dir.File("instances");
            _clientData = ClientDataManagement.LoadData(client);
            _clientData.Data.IsContainer = false;
            var servers = new JsonData<ServersData>(Path.Combine(client, "Servers.json"), true);
            // The client knows one server, at the test server's Url under _serverId.
            servers.Data.Servers.Add(new ServerInstance { Guid = _serverId, Name = "test", Url = _server.Url });
            Registry = new PackageRegistry(client);
            _serversCache = new ServersCache(servers, client, Headers.GetHeaders(), null,
                new ServersAuthCacheService(new PatServiceCredentialRepository(Path.Combine(client, "AccessTokens.dat"))));
        }

        /// <summary>
        /// Each call builds a new engine over the shared registry, settings, client data and
        /// servers cache; callers dispose it.
        /// </summary>
        public PackageEngine Engine() => new PackageEngine(Registry, _settings, _clientData, _serversCache);

        public IList<OperationReport> Install(string id, string version)
        {
            using var engine = Engine();
            // Every install targets instance Shop and only the test server.
            var query = new PackageQuery(id, VersionQuery.Parse(version), "Shop") { Servers = new[] { _serverId } };
            // The result of PrepareInstall is handed to InstallAsync, which is waited on
            // synchronously.
            return engine.InstallAsync(engine.PrepareInstall(new List<PackageQuery> { query }), CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The agent runs inside pwsh here; the repository's .tools folder holds it.
        /// </summary>
        public static void AddPwshToPath()
        {
            var tools = Path.Combine(RepoRoot, ".tools");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Prepends .tools only when PATH lacks it, so repeated calls leave a single entry.
            if (!path.Split(Path.PathSeparator).Contains(tools))
            {
                Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
            }
        }

        /// <summary>
        /// Three folders up from this source file.
        /// </summary>
        private static string FindRepoRoot([CallerFilePath] string sourceFile = "")
        {
            // CallerFilePath supplies this file's compile-time path, so from Engine the three ..
            // steps pass MelriVik.GoCurrent.Tests and tests to reach the repository root; the
            // sources must be at that path when the tests run.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", "..", ".."));
        }

        public void Dispose()
        {
            // The server is stopped before its folder inside Dir is deleted.
            _server.Dispose();
            Dir.Dispose();
        }
    }
}

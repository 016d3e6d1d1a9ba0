/*
 * These tests drive the wizard's argument links, installer view models and debug package against
 * the stub server. xUnit creates a new instance for each test. The constructor therefore gives
 * every test its own copy of the sample data and its own server, and Dispose stops the server
 * before deleting that copy. WizardService.Instance is one shared object, so each test calls Init
 * with a fresh client folder before using its registry and data. Installer metadata is recorded
 * with InstallerHelpers.ProcessMetadata, and only then does GetViewModelHelper build the package
 * rows.
 */
using System.IO.Compression;
using System.Text;
using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Wizard;

/// <summary>
/// The wizard's jobs that need its shared services, over a fresh client folder and the stub package server.
/// </summary>
public sealed class WizardServerTests : IDisposable
{
    private readonly TempDir _data = new();
    private readonly TestPackageServer _server;

    /// <summary>
    /// The sample data is copied before the server starts, so tests can add files under _data that
    /// the server will see.
    /// </summary>
    public WizardServerTests() => _server = new TestPackageServer(TestPackageServer.CopySampleData(_data.Path));

    public void Dispose()
    {
        _server.Dispose();
        _data.Dispose();
    }

    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void ClientCommandLink_TakesInstallerMetadataFromServer_AndUnknownCommandIsRejected()
    {
        var id = Guid.NewGuid();
        Directory.CreateDirectory(_data.File("commands"));
        // The command's Data is itself a JSON string holding installer metadata, which is why its
        // quotes are escaped twice.
        File.WriteAllText(_data.File("commands", id + ".json"),
            "{\"Type\":0,\"Data\":\"{\\\"Name\\\":\\\"From server\\\",\\\"PackageGroups\\\":[{\\\"Packages\\\":[{\\\"PackageId\\\":\\\"sample-app\\\"}]}]}\"}");

        // A Command link makes the processor fetch the command from the server. The test expects
        // the metadata inside it and SelectFirst set.
        var a = ArgumentProcessor.ProcessArguments([$"updateservice://{B64(_server.Url)};Command;{id}"]);

        Assert.Equal("From server", a.InstallerMetadata.Name);
        Assert.True(a.SelectFirst);
        // A Guid with no command file on the server must be rejected.
        Assert.Throws<ArgumentException>(() => ArgumentProcessor.ProcessArguments([$"updateservice://{B64(_server.Url)};Command;{Guid.NewGuid()}"]));
    }

    [Fact]
    public void InstallerViewModels_SelectVersions_AndClassifyAgainstTheRegistry()
    {
        using var client = new TempDir();
        var service = WizardService.Instance;
        service.Init(new WizardArguments { ClientDirectory = client.Path });
        // This marks sample-tools 2.0.0 as installed, so rows for that package compare against it.
        service.PackageRegistry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "sample-tools", Name = "sample-tools", Version = "2.0.0", Selected = true } });

        var installerId = Guid.NewGuid();
        File.WriteAllText(_data.File("installers", installerId + ".json"), "{\"Name\":\"tools\",\"Packages\":[{\"PackageId\":\"sample-tools\",\"VersionQuery\":\"^ >=1.0\"}]}");
        InstallerMetadata Metadata(params InstallerPackageGroup[] groups) =>
            new() { Guid = installerId, Name = "m", PackageGroups = groups.ToList(), Servers = [new InstallerMetadataServer { Url = _server.Url }] };
        InstallerPackageGroup Group(string id, string query) => new() { Packages = [new InstallerPackageQuery { PackageId = id, VersionQuery = query }] };

        // Four groups, and the rows expected for them: "^ >=1.0" on sample-app gives Install
        // 1.1.0, "1.0.0" gives Install 1.0.0, ">=3.0" gives Invalid with no version, and
        // sample-tools gives Installed 2.0.0, the registry entry.
        var metadata = Metadata(Group("sample-app", "^ >=1.0"), Group("sample-app", "1.0.0"), Group("sample-app", ">=3.0"), Group("sample-tools", "^ >=1.0"));
        // This records the metadata and its server in the wizard data. The later lookup by
        // installerId depends on that record.
        InstallerHelpers.ProcessMetadata(metadata, service.InstallersData.Data, service.ServersData.Data);

        var items = GetViewModelHelper.GetViewModel(metadata).Packages;
        Assert.Equal(new[] { ("Install", "1.1.0"), ("Install", "1.0.0"), ("Invalid", null), ("Installed", "2.0.0") }, items.Select(i => (i.Text, i.PostName)));

        // The installer the server holds, found through the servers Installers.json links it to.
        var fromServer = GetViewModelHelper.GetViewModel(installerId);
        Assert.Equal("tools", fromServer.SetupBundle.Name);
        Assert.Equal(("Installed", "2.0.0"), (fromServer.Packages.Single().Text, fromServer.Packages.Single().PostName));
    }

    [Fact]
    public void ServerInstaller_WithAnEmptyInstructionId_BuildsTheOtherInstructions()
    {
        using var client = new TempDir();
        var service = WizardService.Instance;
        service.Init(new WizardArguments { ClientDirectory = client.Path });

        var installerId = Guid.NewGuid();
        var instructionId = Guid.NewGuid();
        Directory.CreateDirectory(_data.File("instructions"));
        File.WriteAllText(_data.File("instructions", instructionId + ".json"),
            $"{{\"InstallInstructionId\":\"{instructionId}\",\"Name\":\"App\",\"Steps\":[{{\"PackageId\":\"sample-app\",\"VersionQuery\":\"1.0.0\"}}]}}");
        // The installer lists two instruction ids: Guid.Empty first, then the instruction written
        // above.
        File.WriteAllText(_data.File("installers", installerId + ".json"),
            $"{{\"Name\":\"with instructions\",\"Instructions\":[{{\"InstallInstructionId\":\"{Guid.Empty}\"}},{{\"InstallInstructionId\":\"{instructionId}\"}}]}}");
        InstallerHelpers.ProcessMetadata(new InstallerMetadata { Guid = installerId, Name = "m", PackageGroups = [], Servers = [new InstallerMetadataServer { Url = _server.Url }] },
            service.InstallersData.Data, service.ServersData.Data);

        var item = GetViewModelHelper.GetViewModel(installerId).Packages.Single();

        // Only one row is expected, named after the instruction and resolving to 1.0.0, so the
        // Guid.Empty entry adds no row.
        Assert.Equal(("App", "Install", "1.0.0"), (item.Name, item.Text, item.PostName));
    }

    [Fact]
    public void DebugPackage_ZipsClientFiles_ReportsInvalidJson_AndKeepsRecentLogs()
    {
        using var client = new TempDir();
        WizardService.Instance.Init(new WizardArguments { ClientDirectory = client.Path });
        Directory.CreateDirectory(client.File("Installed"));
        File.WriteAllText(client.File("Installed", "broken.json"), "{ not json");
        Directory.CreateDirectory(client.File("Log"));
        // Sixty old logs dated ten days back plus i minutes, so old0 is the oldest and old59 the
        // newest. A log written today is added after them.
        for (var i = 0; i < 60; i++)
        {
            File.WriteAllText(client.File("Log", $"old{i}.txt"), "");
            File.SetLastWriteTime(client.File("Log", $"old{i}.txt"), DateTime.Now.AddDays(-10).AddMinutes(i));
        }
        File.WriteAllText(client.File("Log", "today.txt"), "");

        DebugPackageService.DebugPackage(client.File("support.zip"));

        using var zip = ZipFile.OpenRead(client.File("support.zip"));
        // Separators are normalised because entry names may use '\\'.
        var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
        Assert.Contains("ClientData.json", names);
        Assert.Contains("Installed/broken.json", names);
        Assert.Contains("Log/today.txt", names);
        // The test expects 49 of the old logs, with old10 dropped and old59 kept. Together with
        // today's log that makes 50 logs.
        Assert.Equal(49, names.Count(n => n.StartsWith("Log/old")));
        Assert.DoesNotContain("Log/old10.txt", names);
        Assert.Contains("Log/old59.txt", names);
        using var report = new StreamReader(zip.GetEntry("InvalidJsonReport.txt")!.Open());
        Assert.Contains("Invalid JSON: " + client.File("Installed", "broken.json"), report.ReadToEnd());
    }
}

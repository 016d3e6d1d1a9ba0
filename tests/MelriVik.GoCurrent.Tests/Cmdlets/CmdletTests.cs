using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using MelriVik.GoCurrent.Client.Management.Cmdlets;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Cmdlets;

/// <summary>
/// The module imported into one runspace, as pwsh imports it, and the stubs/ package server over its
/// sample data plus the engine's test packages (test-app in an instance, needing test-base).
/// </summary>
public sealed class ModuleFixture : IDisposable
{
    public TempDir Dir { get; } = new TempDir();
    public TestPackageServer Server { get; }
    public Runspace Runspace { get; } = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());
    public string Packages { get; }

    public ModuleFixture() : this(Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "..")))
    {
    }

    private ModuleFixture(string root)
    {
        var data = Dir.File("data");
        Copy(Path.Combine(root, "stubs", "PackageServer", "sample-data"), data);
        Packages = Path.Combine(root, "tests", "MelriVik.GoCurrent.Tests", "TestPackages", "packages");
        Copy(Packages, Path.Combine(data, "packages"));
        Server = new TestPackageServer(data);
        // Package scripts run in agents started through pwsh (.tools of the repository).
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, ".tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Runspace.Open();
        using var ps = PowerShell.Create(Runspace);
        ps.AddCommand("Import-Module").AddParameter("Assembly", typeof(BaseCmdlet).Assembly).Invoke();
        Runspace.SessionStateProxy.SetVariable("srv", Server.Url);
        Runspace.SessionStateProxy.SetVariable("pkgs", Packages);
    }

    private static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public void Dispose()
    {
        Runspace.Dispose();
        Server.Dispose();
        Dir.Dispose();
    }
}

public class CmdletTests : IClassFixture<ModuleFixture>
{
    private readonly ModuleFixture _m;
    private readonly string _dir;

    /// <summary>
    /// Each test has its own client directory ($d): in a container (so the admin check passes as
    /// the code has it), with the package server in Servers.json, instances and file storage inside.
    /// </summary>
    public CmdletTests(ModuleFixture m)
    {
        _m = m;
        _dir = m.Dir.File("client-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "ClientData.json"), "{\"IsContainer\":true}");
        File.WriteAllText(Path.Combine(_dir, "ClientSettings.json"),
            $"{{\"FileStorageDirectory\":\"{Path.Combine(_dir, "FileStorage")}\",\"InstancesInstallDir\":\"{Path.Combine(_dir, "instances")}\"}}");
        File.WriteAllText(Path.Combine(_dir, "Servers.json"), $"{{\"Servers\":[{{\"Guid\":\"{Guid.NewGuid()}\",\"Url\":\"{m.Server.Url}\"}}]}}");
    }

    private string Dir(params string[] parts) => Path.Combine(new[] { _dir }.Concat(parts).ToArray());

    /// <summary>
    /// Runs a script line as a user types it; every error record becomes a line of Errors.
    /// </summary>
    private (Collection<PSObject> Output, List<string> Errors, List<string> Warnings) Run(string script)
    {
        using var ps = PowerShell.Create(_m.Runspace);
        _m.Runspace.SessionStateProxy.SetVariable("d", _dir);
        ps.AddScript(script);
        Collection<PSObject> output;
        try
        {
            output = ps.Invoke();
        }
        catch (RuntimeException e)
        {
            return (new Collection<PSObject>(), new List<string> { e.Message }, new List<string>());
        }
        return (output, ps.Streams.Error.Select(e => e.ErrorDetails?.Message ?? e.Exception.Message).ToList(),
            ps.Streams.Warning.Select(w => w.Message).ToList());
    }

    private static string Prop(PSObject o, string name) => o.Properties[name].Value?.ToString();

    [Fact]
    public void ConvertToSemanticVersion_ParsesTheVersionAndRejectsOtherText()
    {
        Assert.Equal("1.2.3-beta.1", Run("ConvertTo-SemanticVersion 1.2.3-beta.1").Output.Single().ToString());
        Assert.Contains("not a valid version", Run("ConvertTo-SemanticVersion 'one.two'").Errors.Single());
    }

    [Fact]
    public void ConnectServer_AddsAServerLaterCmdletsSee_AndSignsInWithAPersonalToken()
    {
        var url = _m.Server.Url;
        File.Delete(Dir("Servers.json"));
        Assert.Contains("not found", Run("Get-PackageVersion -Id test-app -Directory $d").Warnings.Single());
        Assert.Empty(Run("Connect-Server -Server $srv -Directory $d").Errors);
        Assert.Contains(url, File.ReadAllText(Dir("Servers.json")));
        Assert.Equal(2, Run("Get-PackageVersion -Id test-app -Directory $d").Output.Count);

        Assert.Empty(Run("Connect-Server -Server $srv -Directory $d -Credential ([pscredential]::new('sample@example.com', (ConvertTo-SecureString sample-token -AsPlainText -Force)))").Errors);
        Assert.Contains("401", Run("Connect-Server -Server $srv -Directory $d -Credential ([pscredential]::new('sample@example.com', (ConvertTo-SecureString wrong -AsPlainText -Force)))").Errors.Single());
    }

    [Fact]
    public void GetPackageVersion_ListsTheServersVersionsBySet()
    {
        var all = Run("Get-PackageVersion -Id test-app -Directory $d -IncludeDependencies -Descending").Output;
        Assert.Equal(new[] { "2.0.0", "1.0.0" }, all.Select(o => Prop(o, "Version")));
        Assert.Equal("test-base", Prop(((IEnumerable<PSObject>)all[0].Properties["Dependencies"].Value).Single(), "Id"));
        Assert.Equal("1.0.0", Prop(Run("Get-PackageVersion -Id test-app -Directory $d -VersionQuery '>=1.0.0 <2.0.0'").Output.Single(), "Version"));
        Assert.Equal("2.0.0", Prop(Run("Get-PackageVersion -Id test-app -Directory $d -Version 2.0.0").Output.Single(), "Version"));

        Assert.Contains("not found on any known servers", Run("Get-PackageVersion -Id no-such-package -Directory $d").Warnings.Single());
    }

    [Fact]
    public void TestIsInstance_AnswersForAnIdInAnyCase()
    {
        Assert.True((bool)Run("Test-IsInstance -Id Test-App -Directory $d").Output.Single().BaseObject);
        Assert.False((bool)Run("Test-IsInstance -Id sample-app -Directory $d").Output.Single().BaseObject);
    }

    [Fact]
    public void GetPackageVersionFile_ListsAPackagesFiles()
    {
        var files = Run("Get-PackageVersionFile -Id test-app -Version 2.0.0 -Directory $d").Output;
        Assert.Equal(new[] { "Manifest.json", "Package.psm1" }, files.Select(f => Prop(f, "FilePath")).OrderBy(f => f));

        Assert.Contains("Could not find server containing package", Run("Get-PackageVersionFile -Id test-app -Version 9.9.9 -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetPackageVersionFile_DownloadsAPackageOrOneOfItsFiles()
    {
        Assert.Empty(Run("Get-PackageVersionFile -Id test-app -Version 2.0.0 -Download -OutputDir (Join-Path $d out) -Directory $d").Errors);
        Assert.Equal(File.ReadAllText(Path.Combine(_m.Packages, "test-app-2.0.0", "Package.psm1")), File.ReadAllText(Dir("out", "test-app", "Package.psm1")));
        Assert.Empty(Run("Get-PackageVersionFile -Id test-app -Version 1.0.0 -Download -FilePath Manifest.json -OutputPath (Join-Path $d one.json) -Directory $d").Errors);
        Assert.Contains("\"1.0.0\"", File.ReadAllText(Dir("one.json")));

        Assert.Contains("was not found in package", Run("Get-PackageVersionFile -Id test-app -Version 1.0.0 -Download -FilePath nothing.txt -OutputPath (Join-Path $d two.txt) -Directory $d").Errors.Single());
    }

    [Fact]
    public void ClearFileStorage_KeepsFilesYoungerThanTheRetentionDays()
    {
        Run("Get-PackageVersionFile -Id test-app -Version 2.0.0 -Download -OutputDir (Join-Path $d out) -Directory $d");
        Assert.NotEmpty(Directory.GetFiles(Dir("FileStorage"), "*.zip", SearchOption.AllDirectories));

        Assert.Empty(Run("Clear-FileStorage -RetentionDays 30 -Directory $d").Errors);
        Assert.NotEmpty(Directory.GetFiles(Dir("FileStorage"), "*.zip", SearchOption.AllDirectories));
        Assert.Empty(Run("Clear-FileStorage -RetentionDays 0 -Directory $d").Errors);
        Assert.Empty(Directory.Exists(Dir("FileStorage")) ? Directory.GetFiles(Dir("FileStorage"), "*.zip", SearchOption.AllDirectories) : new string[0]);
    }

    [Fact]
    public void GetInstallerPackage_ListsTheInstallersPackages()
    {
        var package = Run("Get-InstallerPackage -InstallerId 8f0e6b52-93a1-4d07-b5c2-6e4a1d9f7b30 -Directory $d").Output.Single();
        Assert.Equal("sample-tools", Prop(package, "PackageId"));

        Assert.Contains("does not exist", Run($"Get-InstallerPackage -InstallerId {Guid.NewGuid()} -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetArguments_GivesThePackagesParametersWithTheirDefaults()
    {
        var arguments = (IDictionary<string, Dictionary<string, string>>)Run("Get-Arguments -InputHashtable @{ Id = 'test-app'; InstanceName = 'Shop' } -Directory $d").Output.Last().BaseObject;
        Assert.Equal("hello", arguments["test-app"]["Greeting"]);

        Assert.Contains("requires an instance name", Run("Get-Arguments -Id test-app -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetUpdates_ListsWhatAnInstallWouldDo()
    {
        var rows = Run("Get-Updates -Id sample-tools -Directory $d").Output;
        Assert.Equal(new[] { "sample-app Install", "sample-tools Install" }, rows.Select(r => Prop(r, "Id") + " " + Prop(r, "Command")).OrderBy(r => r));
        var fromFile = Run("Get-Updates -Path (Join-Path $pkgs test-base-1.0.0) -InstanceName Lab -Directory $d").Output.Single();
        Assert.Equal("Lab", Prop(fromFile, "InstanceName"));

        Assert.NotEmpty(Run("Get-Updates -Id test-app -Version 7.0.0 -InstanceName Shop -Directory $d").Errors);
    }

    [Fact]
    public void InstallPackage_ByIdIntoAnInstanceWithArguments_UpdatesOnlyWithUpdateInstance()
    {
        Assert.Contains("invalid characters", Run("Install-Package -Id test-app -InstanceName 'bad/name' -Directory $d").Errors.Single());

        var installed = Run("Install-Package -Id test-app -Version 1.0.0 -InstanceName Shop -Arguments @{ 'test-app' = @{ Greeting = 'hi' } } -Directory $d");
        Assert.Empty(installed.Errors);
        Assert.Equal(new[] { "test-base", "test-app" }, installed.Output.Select(o => Prop(o, "Id")));
        Assert.Equal("test-app 1.0.0 hi", File.ReadAllText(Dir("instances", "Shop", "test-app.txt")).Trim());

        Assert.Contains("Instance already exists", Run("Install-Package test-app 2.0.0 -InstanceName shop -Directory $d").Errors.Single());
        Assert.Empty(Run("Install-Package test-app 2.0.0 -InstanceName Shop -UpdateInstance -Directory $d").Errors);
        Assert.Equal("test-app 2.0.0 from 1.0.0", File.ReadAllText(Dir("instances", "Shop", "test-app.txt")).Trim());
    }

    [Fact]
    public void InstallPackage_ByHashtableAndByManifestFile()
    {
        Assert.Contains("'Id'", Run("Install-Package -InputHashtable @{ Version = '1.0.0' } -Directory $d").Errors.Single());
        Assert.Empty(Run("Install-Package -InputHashtable @{ Id = 'test-app'; Version = '1.0.0'; InstanceName = 'Shop' } -Directory $d").Errors);
        Assert.Empty(Run("Install-Package -InputHashtable @{ Id = 'test-app'; Version = '2.0.0'; InstanceName = 'Shop'; UpdateInstance = $true } -Directory $d").Errors);
        Assert.Equal("test-app 2.0.0 from 1.0.0", File.ReadAllText(Dir("instances", "Shop", "test-app.txt")).Trim());

        Assert.Empty(Run("Install-Package -Path (Join-Path $pkgs test-base-1.0.0) -InstanceName Lab -Directory $d").Errors);
        Assert.Equal("test-base 1.0.0", File.ReadAllText(Dir("instances", "Lab", "test-base.txt")).Trim());
    }

    [Fact]
    public void InstalledPackages_GetInstalledPackageBySet_TestInstanceExists_UninstallByIdAndInstance()
    {
        Run("Install-Package sample-app 1.0.0 -Directory $d; Install-Package -Path (Join-Path $pkgs test-base-1.0.0) -InstanceName Lab -Directory $d");

        string Ids(string script) => string.Join(",", Run(script).Output.Select(o => Prop(o, "Id") + "@" + Prop(o, "InstanceName")));
        Assert.Equal("sample-app@,test-base@Lab", Ids("Get-InstalledPackage -Directory $d"));
        Assert.Equal("test-base@Lab", Ids("Get-InstalledPackage test-base lab -Directory $d"));
        Assert.Equal("test-base@Lab", Ids("Get-InstalledPackage -OnlyInstance -Directory $d"));
        Assert.Equal("sample-app@", Ids("Get-InstalledPackage -NotInstance -Directory $d"));
        Assert.Equal("test-base@Lab", Ids("Get-InstalledPackage -InputHashtable @{ Id = 'test-base'; InstanceName = 'Lab' } -Directory $d"));
        Assert.Equal("", Ids("Get-InstalledPackage -InstanceName nope -Directory $d"));
        Assert.True((bool)Run("Test-InstanceExists -InstanceName LAB -Directory $d").Output.Single().BaseObject);
        Assert.False((bool)Run("Test-InstanceExists -InstanceName nope -Directory $d").Output.Single().BaseObject);

        Assert.Contains("is not installed", Run("Uninstall-Package -Id no-such-package -Directory $d").Errors.Single());
        Assert.Empty(Run("Uninstall-Package -Id sample-app -Directory $d").Errors);
        Assert.Empty(Run("Uninstall-Package -InstanceName Lab -Directory $d").Errors);
        Assert.Empty(Run("Get-InstalledPackage -Directory $d").Output);
        Assert.False(Directory.Exists(Dir("instances", "Lab")));
    }

    [Fact]
    public void SetSettings_SavesAFullInstancesDirectoryOnly()
    {
        Assert.Contains("full path", Run("Set-Settings -InstancesInstallDir relative/dir -Directory $d").Errors.Single());
        Assert.Empty(Run("Set-Settings -InstancesInstallDir (Join-Path $d other) -Directory $d").Errors);
        Assert.Contains(Dir("other"), File.ReadAllText(Dir("ClientSettings.json")));
    }

    [Fact]
    public void RegisterAndUnregisterTestScript_SaveTheSettings()
    {
        // After saving they restart the client service if it exists; asking the service control
        // manager is the Windows-only step, which reports an error elsewhere.
        static void OnlyServiceControlErrors(List<string> errors) => Assert.All(errors, e => Assert.Contains("Windows services", e));
        Assert.Contains("does not exists", Run("Register-TestScript -Path (Join-Path $d none.ps1) -Directory $d").Warnings.Single());
        File.WriteAllText(Dir("test.ps1"), "");
        OnlyServiceControlErrors(Run("Register-TestScript (Join-Path $d test.ps1) '-Quick' ok result -Directory $d").Errors);
        Assert.Contains("\"TestScriptArguments\": \"-Quick\"", File.ReadAllText(Dir("ClientSettings.json")));
        OnlyServiceControlErrors(Run("Unregister-TestScript -Directory $d").Errors);
        Assert.Contains("\"TestScript\": null", File.ReadAllText(Dir("ClientSettings.json")));
    }

    [Fact]
    public void SetClientServiceAccessToken_SavesGeneratesAndRemovesTheToken()
    {
        const string cred = "-Credential ([pscredential]::new('sample@example.com', (ConvertTo-SecureString sample-token -AsPlainText -Force)))";
        Assert.Contains("no credentials", Run("Set-ClientServiceAccessToken -Server $srv -Directory $d").Warnings.Single());

        Assert.Empty(Run($"Set-ClientServiceAccessToken -Server $srv {cred} -Directory $d").Errors);
        var saved = File.ReadAllBytes(Dir("AccessTokens.dat"));
        Assert.Contains("already exists", Run($"Set-ClientServiceAccessToken -Server $srv -Generate {cred} -Directory $d").Warnings.Single());
        Assert.Empty(Run($"Set-ClientServiceAccessToken -Server $srv -Generate -Force {cred} -Directory $d").Errors);
        Assert.NotEqual(saved, File.ReadAllBytes(Dir("AccessTokens.dat")));
        Assert.Empty(Run("Set-ClientServiceAccessToken -Server $srv -Remove -Directory $d").Errors);
        Assert.Empty(Run($"Set-ClientServiceAccessToken -Server $srv -Generate {cred} -Directory $d").Warnings);
    }
}

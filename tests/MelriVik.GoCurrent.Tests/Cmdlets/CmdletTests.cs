/*
 * Runs the module's cmdlets the way a user would type them, in one shared runspace. The module
 * fixture opens that runspace, imports the cmdlet assembly as a module, and starts a test package
 * server over a copy of the sample data. It exposes the server URL as $srv and the sample package
 * folders as $pkgs. xUnit builds a new CmdletTests instance for each test, so the constructor
 * writes a fresh client directory with its own server Guid. Run sets $d to that directory, runs a
 * script, and returns the output objects with the error and warning texts that the assertions
 * check.
 */
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using MelriVik.GoCurrent.Client.Management.Cmdlets;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Cmdlets;

/// <summary>
/// The module imported into one runspace, as pwsh imports it, and the stubs/ package server over a
/// copy of its sample data ($srv; the sample packages in $pkgs).
/// </summary>
public sealed class ModuleFixture : IDisposable
{
    public TempDir Dir { get; } = new TempDir();
    public TestPackageServer Server { get; }
    /// <summary>
    /// The session state is created with CreateDefault2.
    /// </summary>
    public Runspace Runspace { get; } = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault2());

    public ModuleFixture()
    {
        Server = new TestPackageServer(TestPackageServer.CopySampleData(Dir.File("data")));
        Runspace.Open();
        using var ps = PowerShell.Create(Runspace);
        // The module is imported from the assembly that holds BaseCmdlet, rather than from a path.
        ps.AddCommand("Import-Module").AddParameter("Assembly", typeof(BaseCmdlet).Assembly).Invoke();
        Runspace.SessionStateProxy.SetVariable("srv", Server.Url);
        // $pkgs points at the packages folder of the original sample data, not at the server's
        // copy.
        Runspace.SessionStateProxy.SetVariable("pkgs", Path.Combine(TestPackageServer.SampleData, "packages"));
    }

    public void Dispose()
    {
        // The runspace is closed first, then the server, then the temporary directory is removed.
        Runspace.Dispose();
        Server.Dispose();
        Dir.Dispose();
    }
}

public class CmdletTests : IClassFixture<ModuleFixture>
{
    /// <summary>
    /// Builds a PSCredential from the sample email and token. Tests swap "sample-token" for another
    /// word to get a refused credential.
    /// </summary>
    private const string Cred = "-Credential ([pscredential]::new('sample@example.com', (ConvertTo-SecureString sample-token -AsPlainText -Force)))";
    private readonly ModuleFixture _m;
    private readonly string _dir;
    /// <summary>
    /// A new Guid for each test. It is written into Servers.json and later used to look up stored
    /// tokens by server id.
    /// </summary>
    private readonly Guid _serverId = Guid.NewGuid();

    /// <summary>
    /// Each test has its own client directory ($d): in a container (so the admin check passes as
    /// the code has it), with the package server in Servers.json, instances and file storage inside.
    /// </summary>
    public CmdletTests(ModuleFixture m)
    {
        _m = m;
        // A uniquely named client directory under the fixture's temporary directory, so tests that
        // share the runspace keep separate client state.
        _dir = Directory.CreateDirectory(m.Dir.File("client-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Dir("ClientData.json"), "{\"IsContainer\":true}");
        // File storage and the instances directory both sit inside the test's own client
        // directory, so downloads and installs stay there.
        File.WriteAllText(Dir("ClientSettings.json"), $"{{\"FileStorageDirectory\":\"{Dir("FileStorage")}\",\"InstancesInstallDir\":\"{Dir("instances")}\"}}");
        // Lists the package server by URL under this test's Guid.
        File.WriteAllText(Dir("Servers.json"), $"{{\"Servers\":[{{\"Guid\":\"{_serverId}\",\"Url\":\"{m.Server.Url}\"}}]}}");
    }

    /// <summary>
    /// Joins the client directory with any further path parts, for example Dir("out", "sample-app",
    /// "app.txt").
    /// </summary>
    private string Dir(params string[] parts) => Path.Combine(new[] { _dir }.Concat(parts).ToArray());

    /// <summary>
    /// Runs a script line as a user types it; every error record becomes a line of Errors.
    /// </summary>
    private (Collection<PSObject> Output, List<string> Errors, List<string> Warnings) Run(string script)
    {
        using var ps = PowerShell.Create(_m.Runspace);
        // $d is set again on every run because the runspace, and so its variables, are shared with
        // other test instances.
        _m.Runspace.SessionStateProxy.SetVariable("d", _dir);
        ps.AddScript(script);
        try
        {
            var output = ps.Invoke();
            // Each error takes its ErrorDetails message when there is one, otherwise its exception
            // message.
            return (output, ps.Streams.Error.Select(e => e.ErrorDetails?.Message ?? e.Exception.Message).ToList(), ps.Streams.Warning.Select(w => w.Message).ToList());
        }
        catch (RuntimeException e)
        {
            // A terminating error thrown out of Invoke becomes the only error, with empty output
            // and no warnings.
            return (new Collection<PSObject>(), new List<string> { e.Message }, new List<string>());
        }
    }

    /// <summary>
    /// Returns null when the property's value is null.
    /// </summary>
    private static string Prop(PSObject o, string name) => o.Properties[name].Value?.ToString();

    /// <summary>
    /// Gives "Id@InstanceName" for each output object, sorted and joined by commas. A package
    /// without an instance gives, for example, "sample-app@".
    /// </summary>
    private string Ids(string script) => string.Join(",", Run(script).Output.Select(o => Prop(o, "Id") + "@" + Prop(o, "InstanceName")).OrderBy(s => s));

    [Fact]
    public void ConvertToSemanticVersion_ParsesTheVersion()
    {
        Assert.Equal("1.2.3-beta.1", Run("ConvertTo-SemanticVersion 1.2.3-beta.1").Output.Single().ToString());
        // A string that cannot be parsed as a version gives one error.
        Assert.Contains("not a valid version", Run("ConvertTo-SemanticVersion 'one.two'").Errors.Single());
    }

    [Fact]
    public void ConnectServer_AddsAServerLaterCmdletsSee_AndSignsInWithAPersonalToken()
    {
        // With Servers.json removed, the client knows no server, so looking up a package gives one
        // warning.
        File.Delete(Dir("Servers.json"));
        Assert.Single(Run("Get-PackageVersion -Id sample-app -Directory $d").Warnings);
        Assert.Empty(Run("Connect-Server -Server $srv -Directory $d").Errors);
        // After Connect-Server, the same lookup returns the two sample-app versions.
        Assert.Equal(2, Run("Get-PackageVersion -Id sample-app -Directory $d").Output.Count);

        Assert.Empty(Run($"Connect-Server -Server $srv -Directory $d {Cred}").Errors);
        // A wrong token makes sign-in fail, and the error carries the HTTP 401 status.
        Assert.Contains("401", Run($"Connect-Server -Server $srv -Directory $d {Cred.Replace("sample-token", "wrong")}").Errors.Single());
    }

    [Fact]
    public void GetPackageVersion_ListsTheServersVersionsWithDependencies()
    {
        var all = Run("Get-PackageVersion -Id sample-tools -Directory $d -IncludeDependencies -Descending").Output;
        // With -Descending, 2.0.0 comes before 1.0.0, and -IncludeDependencies fills Dependencies.
        // Here the dependency of 2.0.0 is sample-app.
        Assert.Equal(new[] { "2.0.0", "1.0.0" }, all.Select(o => Prop(o, "Version")));
        Assert.Equal("sample-app", Prop(((IEnumerable<PSObject>)all[0].Properties["Dependencies"].Value).Single(), "Id"));

        Assert.Contains("not found on any known servers", Run("Get-PackageVersion -Id no-such-package -Directory $d").Warnings.Single());
    }

    [Fact]
    public void TestIsInstance_AnswersForAnIdInAnyCase()
    {
        // "Sample-Site" matches the package sample-site although its case differs.
        Assert.True((bool)Run("Test-IsInstance -Id Sample-Site -Directory $d").Output.Single().BaseObject);
        Assert.False((bool)Run("Test-IsInstance -Id no-such-package -Directory $d").Output.Single().BaseObject);
    }

    [Fact]
    public void GetPackageVersionFile_ListsAPackagesFiles()
    {
        var files = Run("Get-PackageVersionFile -Id sample-app -Version 1.1.0 -Directory $d").Output;
        // An ordinal sort puts "Manifest.json" before "app.txt", because upper-case letters sort
        // before lower-case ones.
        Assert.Equal(new[] { "Manifest.json", "app.txt" }, files.Select(f => Prop(f, "FilePath")).OrderBy(f => f, StringComparer.Ordinal));

        // Version 9.9.9 is on no server, so no server is found for it.
        Assert.Contains("Could not find server containing package", Run("Get-PackageVersionFile -Id sample-app -Version 9.9.9 -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetPackageVersionFile_DownloadsAPackage()
    {
        Assert.Empty(Run("Get-PackageVersionFile -Id sample-app -Version 1.1.0 -Download -OutputDir (Join-Path $d out) -Directory $d").Errors);
        // -OutputDir places the package's files under a folder named after the package id.
        Assert.Equal("sample-app 1.1.0", File.ReadAllText(Dir("out", "sample-app", "app.txt")).Trim());

        // Asking for one file with -FilePath fails when the package has no file of that name.
        Assert.Contains("was not found in package", Run("Get-PackageVersionFile -Id sample-app -Version 1.0.0 -Download -FilePath nothing.txt -OutputPath (Join-Path $d two.txt) -Directory $d").Errors.Single());
    }

    [Fact]
    public void ClearFileStorage_KeepsFilesYoungerThanTheRetentionDays()
    {
        // Downloading leaves the package's zipped files in the file storage set in
        // ClientSettings.json.
        Run("Get-PackageVersionFile -Id sample-app -Version 1.1.0 -Download -OutputDir (Join-Path $d out) -Directory $d");
        // Gives an empty list when the storage directory does not exist yet.
        string[] Stored() => Directory.Exists(Dir("FileStorage")) ? Directory.GetFiles(Dir("FileStorage"), "*.zip", SearchOption.AllDirectories) : new string[0];
        Assert.NotEmpty(Stored());

        Assert.Empty(Run("Clear-FileStorage -RetentionDays 30 -Directory $d").Errors);
        // Files downloaded moments ago are younger than 30 days, so they are kept.
        Assert.NotEmpty(Stored());
        Assert.Empty(Run("Clear-FileStorage -RetentionDays 0 -Directory $d").Errors);
        // With 0 retention days, every stored zip is removed.
        Assert.Empty(Stored());
    }

    [Fact]
    public void GetInstallerPackage_ListsTheInstallersPackages()
    {
        // The sample data holds an installer with this id that contains only sample-tools.
        Assert.Equal("sample-tools", Prop(Run("Get-InstallerPackage -InstallerId 8f0e6b52-93a1-4d07-b5c2-6e4a1d9f7b30 -Directory $d").Output.Single(), "PackageId"));

        // A newly generated installer id is unknown.
        Assert.Contains("does not exist", Run($"Get-InstallerPackage -InstallerId {Guid.NewGuid()} -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetArguments_GivesThePackagesParametersWithTheirDefaults()
    {
        // The last output object is taken as the argument dictionary, keyed by package id and then
        // by parameter key. Port has the default value "8080".
        var arguments = (IDictionary<string, Dictionary<string, string>>)Run("Get-Arguments -InputHashtable @{ Id = 'sample-site'; InstanceName = 'Lab' } -Directory $d").Output.Last().BaseObject;
        Assert.Equal("8080", arguments["sample-site"]["Port"]);
        // The packages of several instances give one dictionary of their arguments.
        Assert.Single(Run("@{ Id = 'sample-site'; InstanceName = 'Lab' }, @{ Id = 'sample-site'; InstanceName = 'Lab2' } | Get-Arguments -Directory $d").Output);

        // Without an instance name, sample-site is refused.
        Assert.Contains("requires an instance name", Run("Get-Arguments -Id sample-site -Directory $d").Errors.Single());
    }

    [Fact]
    public void GetUpdates_ListsWhatAnInstallWouldDo()
    {
        var rows = Run("Get-Updates -Id sample-tools -Directory $d").Output;
        // An install of sample-tools would install it at 2.0.0 and its dependency sample-app at
        // 1.1.0.
        Assert.Equal(new[] { "sample-app 1.1.0 Install", "sample-tools 2.0.0 Install" }, rows.Select(r => $"{Prop(r, "Id")} {Prop(r, "Version")} {Prop(r, "Command")}").OrderBy(r => r));

        // No version 7.0.0 exists for sample-tools.
        Assert.Contains("No version of package", Run("Get-Updates -Id sample-tools -Version 7.0.0 -Directory $d").Errors.Single());

        // A refused sign-in ends the cmdlet with that error alone: nothing is resolved for an id,
        // and a package folder is not read.
        const string wrong = "-Server @{ Url = $srv; Credential = [pscredential]::new('sample@example.com', (ConvertTo-SecureString wrong -AsPlainText -Force)) } -Directory $d";
        // The same refused server is tried once by package id and once by piping in an object
        // whose Path is a package folder.
        foreach (var script in new[] { $"Get-Updates -Id sample-tools {wrong}", $"[pscustomobject]@{{ Path = Join-Path $pkgs sample-app-1.1.0 }} | Get-Updates {wrong}" })
        {
            var run = Run(script);
            Assert.Empty(run.Output);
            Assert.Contains("401", run.Errors.Single());
        }
    }

    [Fact]
    public void InstallPackage_ByIdIntoAnInstanceWithArguments_UpdatesOnlyWithUpdateInstance()
    {
        // The hashtable sets Port for sample-site to 9000. The output lists the dependency
        // sample-app before sample-site.
        var installed = Run("Install-Package -Id sample-site -Version 1.0.0 -InstanceName Lab -Arguments @{ 'sample-site' = @{ Port = '9000' } } -Directory $d");
        Assert.Equal(new[] { "sample-app", "sample-site" }, installed.Output.Select(o => Prop(o, "Id")));
        Assert.Equal("9000", ((IDictionary<string, string>)installed.Output[1].Properties["Arguments"].Value)["Port"]);

        // "lab" clashes with the existing instance "Lab", so instance names are matched without
        // regard to case.
        Assert.Contains("Instance already exists", Run("Install-Package sample-site 1.1.0 -InstanceName lab -Directory $d").Errors.Single());
        // With -UpdateInstance, only sample-site is returned, now at 1.1.0 and still under the
        // instance name "Lab".
        var updated = Run("Install-Package sample-site 1.1.0 -InstanceName Lab -UpdateInstance -Directory $d").Output.Single();
        Assert.Equal(("1.1.0", "Lab"), (Prop(updated, "Version"), Prop(updated, "InstanceName")));
    }

    [Fact]
    public void InstallPackage_ByHashtableAndByManifestFile()
    {
        // A hashtable without Id is refused, and the error names the missing key.
        Assert.Contains("'Id'", Run("Install-Package -InputHashtable @{ Version = '1.0.0' } -Directory $d").Errors.Single());
        Run("Install-Package -InputHashtable @{ Id = 'sample-site'; Version = '1.0.0'; InstanceName = 'Lab' } -Directory $d");
        // UpdateInstance given as a hashtable key works like the -UpdateInstance switch.
        var updated = Run("Install-Package -InputHashtable @{ Id = 'sample-site'; Version = '1.1.0'; InstanceName = 'Lab'; UpdateInstance = $true } -Directory $d").Output.Single();
        Assert.Equal("1.1.0", Prop(updated, "Version"));

        // -Path reads the package from a sample package folder on disk. Other packages may be
        // installed along with it, so sample-tools is picked out by id.
        var fromFile = Run("Install-Package -Path (Join-Path $pkgs sample-tools-1.0.0) -Directory $d").Output;
        Assert.Equal("1.0.0", Prop(fromFile.Single(o => Prop(o, "Id") == "sample-tools"), "Version"));
    }

    [Fact]
    public void InstalledPackages_GetInstalledPackageBySet_TestInstanceExists_UninstallByIdAndInstance()
    {
        // The sample-site install also brings in sample-app, which then shows up without an
        // instance.
        Run("Install-Package sample-tools 1.0.0 -Directory $d; Install-Package sample-site -InstanceName Lab -Directory $d");

        Assert.Equal("sample-app@,sample-site@Lab,sample-tools@", Ids("Get-InstalledPackage -Directory $d"));
        // The positional values are the id and the instance name; "lab" still finds "Lab".
        Assert.Equal("sample-site@Lab", Ids("Get-InstalledPackage sample-site lab -Directory $d"));
        Assert.Equal("sample-site@Lab", Ids("Get-InstalledPackage -OnlyInstance -Directory $d"));
        // -NotInstance lists only packages installed outside an instance.
        Assert.Equal("sample-app@,sample-tools@", Ids("Get-InstalledPackage -NotInstance -Directory $d"));
        Assert.Equal("sample-site@Lab", Ids("Get-InstalledPackage -InputHashtable @{ Id = 'sample-site'; InstanceName = 'Lab' } -Directory $d"));
        // An unknown instance gives no output, so the joined string is empty.
        Assert.Equal("", Ids("Get-InstalledPackage -InstanceName nope -Directory $d"));
        // "LAB" finds the instance "Lab".
        Assert.True((bool)Run("Test-InstanceExists -InstanceName LAB -Directory $d").Output.Single().BaseObject);
        Assert.False((bool)Run("Test-InstanceExists -InstanceName nope -Directory $d").Output.Single().BaseObject);

        Assert.Contains("is not installed", Run("Uninstall-Package -Id no-such-package -Directory $d").Errors.Single());
        // Removing sample-tools by id and the instance Lab gives no errors.
        Assert.Empty(Run("Uninstall-Package -Id sample-tools -Directory $d; Uninstall-Package -InstanceName Lab -Directory $d").Errors);
        // sample-app, installed as a dependency, is left in place.
        Assert.Equal("sample-app@", Ids("Get-InstalledPackage -Directory $d"));
    }

    [Fact]
    public void SetSettings_SavesAFullInstancesDirectoryOnly()
    {
        // A relative instances directory is refused.
        Assert.Contains("full path", Run("Set-Settings -InstancesInstallDir relative/dir -Directory $d").Errors.Single());
        Assert.Empty(Run("Set-Settings -InstancesInstallDir (Join-Path $d other) -Directory $d").Errors);
        // The full path is written to ClientSettings.json.
        Assert.Contains(Dir("other"), File.ReadAllText(Dir("ClientSettings.json")));
    }

    [Fact]
    public void RegisterAndUnregisterTestScript_SaveTheSettings()
    {
        // After saving they restart the client service if it exists; asking the service control
        // manager is the Windows-only step, which reports an error elsewhere.
        static void OnlyServiceControlErrors(List<string> errors) => Assert.All(errors, e => Assert.Contains("Windows services", e));
        // A script path that does not exist gives a warning, not an error.
        Assert.Contains("does not exists", Run("Register-TestScript -Path (Join-Path $d none.ps1) -Directory $d").Warnings.Single());
        File.WriteAllText(Dir("test.ps1"), "");
        // The second positional value, '-Quick', is saved as TestScriptArguments.
        OnlyServiceControlErrors(Run("Register-TestScript (Join-Path $d test.ps1) '-Quick' ok result -Directory $d").Errors);
        Assert.Contains("\"TestScriptArguments\": \"-Quick\"", File.ReadAllText(Dir("ClientSettings.json")));
        OnlyServiceControlErrors(Run("Unregister-TestScript -Directory $d").Errors);
        // Unregistering leaves TestScript as null in the settings file.
        Assert.Contains("\"TestScript\": null", File.ReadAllText(Dir("ClientSettings.json")));
    }

    [Fact]
    public void SetClientServiceAccessToken_SavesGeneratesAndRemovesTheToken()
    {
        // Reads the client's token file, where tokens are kept by server id.
        var tokens = new PatServiceCredentialRepository(Dir("AccessTokens.dat"));
        // Without a credential or a switch, the cmdlet only warns.
        Assert.Contains("no credentials", Run("Set-ClientServiceAccessToken -Server $srv -Directory $d").Warnings.Single());

        Assert.Empty(Run($"Set-ClientServiceAccessToken -Server $srv {Cred} -Directory $d").Errors);
        Assert.Equal("sample-token", tokens.Get(_serverId).Password);
        Assert.Empty(Run($"Set-ClientServiceAccessToken -Server $srv -Generate -Force {Cred} -Directory $d").Errors);
        // -Generate stores a new token, and that same token appears in the server's users.json.
        Assert.Contains(tokens.Get(_serverId).Password, File.ReadAllText(Path.Combine(_m.Server.DataDir, "users.json")));
        Assert.Empty(Run("Set-ClientServiceAccessToken -Server $srv -Remove -Directory $d").Errors);
        // -Remove deletes the token stored for this server.
        Assert.Null(tokens.Get(_serverId));
    }
}

using System.Management.Automation;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Cmdlets;

public class GetUpdatesTests : IClassFixture<ModuleFixture>
{
    private readonly ModuleFixture _m;

    public GetUpdatesTests(ModuleFixture m) => _m = m;

    /// <summary>
    /// A server that refuses the sign-in ends the cmdlet with that error alone: nothing is
    /// resolved for an id, and a package folder is not read.
    /// </summary>
    [Fact]
    public void ARefusedSignIn_EndsTheCmdletBeforeAnyRecord()
    {
        var dir = Directory.CreateDirectory(_m.Dir.File("client-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "ClientData.json"), "{\"IsContainer\":true}");
        File.WriteAllText(Path.Combine(dir, "ClientSettings.json"), $"{{\"FileStorageDirectory\":\"{Path.Combine(dir, "FileStorage")}\"}}");
        const string wrong = "-Server @{ Url = $srv; Credential = [pscredential]::new('sample@example.com', (ConvertTo-SecureString wrong -AsPlainText -Force)) } -Directory $args[0]";

        foreach (var script in new[] { $"Get-Updates -Id sample-tools {wrong}", $"[pscustomobject]@{{ Path = Join-Path $pkgs sample-app-1.1.0 }} | Get-Updates {wrong}" })
        {
            using var ps = PowerShell.Create(_m.Runspace);
            ps.AddScript(script).AddArgument(dir);
            Assert.Empty(ps.Invoke());
            Assert.Contains("401", ps.Streams.Error.Single().ToString());
        }
    }
}

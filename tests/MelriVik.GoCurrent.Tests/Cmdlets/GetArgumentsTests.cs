using System.Management.Automation;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Cmdlets;

public class GetArgumentsTests : IClassFixture<ModuleFixture>
{
    private readonly ModuleFixture _m;

    public GetArgumentsTests(ModuleFixture m) => _m = m;

    [Fact]
    public void PackagesOfSeveralInstances_GiveOneDictionaryOfTheirArguments()
    {
        var dir = Directory.CreateDirectory(_m.Dir.File("client-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(dir, "ClientData.json"), "{\"IsContainer\":true}");
        File.WriteAllText(Path.Combine(dir, "ClientSettings.json"), $"{{\"FileStorageDirectory\":\"{Path.Combine(dir, "FileStorage")}\"}}");
        File.WriteAllText(Path.Combine(dir, "Servers.json"), $"{{\"Servers\":[{{\"Guid\":\"{Guid.NewGuid()}\",\"Url\":\"{_m.Server.Url}\"}}]}}");
        using var ps = PowerShell.Create(_m.Runspace);
        ps.AddScript("@{ Id = 'sample-site'; InstanceName = 'Lab' }, @{ Id = 'sample-site'; InstanceName = 'Lab2' } | Get-Arguments -Directory $args[0]").AddArgument(dir);

        var arguments = (IDictionary<string, Dictionary<string, string>>)ps.Invoke().Single().BaseObject;
        Assert.Equal("8080", arguments["sample-site"]["Port"]);
    }
}

using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Wizard;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Tests.Common;
using MelriVik.GoCurrent.Tests.Rest;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Wizard;

public class GetViewModelHelperTests
{
    [Fact]
    public void ServerInstaller_WithAnEmptyInstructionId_BuildsTheOtherInstructions()
    {
        using var data = new TempDir();
        using var server = new TestPackageServer(TestPackageServer.CopySampleData(data.Path));
        using var client = new TempDir();
        var service = WizardService.Instance;
        service.Init(new WizardArguments { ClientDirectory = client.Path });

        var installerId = Guid.NewGuid();
        var instructionId = Guid.NewGuid();
        Directory.CreateDirectory(data.File("instructions"));
        File.WriteAllText(data.File("instructions", instructionId + ".json"),
            $"{{\"InstallInstructionId\":\"{instructionId}\",\"Name\":\"App\",\"Steps\":[{{\"PackageId\":\"sample-app\",\"VersionQuery\":\"1.0.0\"}}]}}");
        File.WriteAllText(data.File("installers", installerId + ".json"),
            $"{{\"Name\":\"with instructions\",\"Instructions\":[{{\"InstallInstructionId\":\"{Guid.Empty}\"}},{{\"InstallInstructionId\":\"{instructionId}\"}}]}}");
        InstallerHelpers.ProcessMetadata(new InstallerMetadata { Guid = installerId, Name = "m", PackageGroups = [], Servers = [new InstallerMetadataServer { Url = server.Url }] },
            service.InstallersData.Data, service.ServersData.Data);

        var item = GetViewModelHelper.GetViewModel(installerId).Packages.Single();

        Assert.Equal(("App", "Install", "1.0.0"), (item.Name, item.Text, item.PostName));
    }
}

using System.Text;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Tests.Common;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Wizard;

public class ArgumentProcessorTests
{
    /// <summary>
    /// Base64 of the UTF-8 bytes, the form the links carry the server URL and version query in.
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void Switches_AndFileArguments_AreRead()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("meta.json"), "{\"Name\":\"Bundle\",\"PackageGroups\":[{\"Packages\":[{\"PackageId\":\"p1\",\"VersionQuery\":\"^1.0\"}]}]}");
        File.WriteAllText(dir.File("ii.json"), "{\"Install\":[{\"Id\":\"p1\"}],\"UpdateInstanceMode\":\"Replace\"}");

        // Switch names are given with one or two dashes and in different letter cases, and "merge"
        // must parse as UpdateInstanceMode.Merge. The two file switches take paths whose JSON
        // content is read into the result.
        var a = ArgumentProcessor.ProcessArguments(["--Directory", dir.Path, "-Silent", "--selectfirst", "--InstanceName", "POS",
            "--UpdateInstance", "--UpdateInstanceMode", "merge", "--ContinueFromBefore",
            "--InstallerMetadata", dir.File("meta.json"), "--InstallInstruction", dir.File("ii.json")]);

        Assert.Equal(dir.Path, a.ClientDirectory);
        Assert.True(a.Silent && a.SelectFirst && a.UpdateInstance && a.ContinuingFromBefore);
        Assert.Equal("POS", a.InstanceName);
        Assert.Equal(UpdateInstanceMode.Merge, a.UpdateInstanceMode);
        Assert.Equal("p1", a.InstallerMetadata.PackageGroups[0].Packages[0].PackageId);
        Assert.Equal("p1", a.InstallInstruction.Install[0].Id);
    }

    [Fact]
    public void UrlProtocol_InstallerAndPackagesLinks_BecomeMetadata()
    {
        var installerId = Guid.NewGuid();
        // Installer link: Base64 server URL, the word Installer, then the Guid with a trailing
        // slash. It yields one server and no package groups.
        var installer = ArgumentProcessor.ProcessArguments([$"updateservice://{B64("http://127.0.0.1:1")};Installer;{installerId}/"]);
        Assert.Equal(installerId, installer.InstallerMetadata.Guid);
        Assert.Equal("http://127.0.0.1:1", installer.InstallerMetadata.Servers.Single().Url);
        Assert.Null(installer.InstallerMetadata.PackageGroups);

        // Packages link: the package id between slashes, then the Base64 version query. It must
        // also set SelectFirst.
        var packages = ArgumentProcessor.ProcessArguments([$"updateservice://{B64("http://127.0.0.1:1")};Packages;/sample-app/;{B64("^1.0")}"]);
        var query = packages.InstallerMetadata.PackageGroups.Single().Packages.Single();
        Assert.Equal(("sample-app", "^1.0"), (query.PackageId, query.VersionQuery));
        Assert.True(packages.SelectFirst);
    }

    /// <summary>
    /// The three cases are a value with no dashes, an unknown switch, and an enum value that does
    /// not exist.
    /// </summary>
    [Theory]
    [InlineData("Directory")]
    [InlineData("--NoSuchSwitch")]
    [InlineData("--UpdateInstanceMode", "Sometimes")]
    public void MalformedArguments_AreRejected(params string[] args)
    {
        Assert.Throws<ArgumentException>(() => ArgumentProcessor.ProcessArguments(args));
    }
}

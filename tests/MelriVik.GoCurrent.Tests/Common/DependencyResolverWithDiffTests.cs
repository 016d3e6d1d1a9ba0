using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class DependencyResolverWithDiffTests
{
    [Fact]
    public void Resolve_MatchesInstancePackagesByInstance()
    {
        var source = new SourceListAdapter(new SourceList
        {
            Packages = new Dictionary<string, List<PackageVersion>>
            {
                ["site"] = new() { new PackageVersion { Id = "site", Version = "1.0.0", NormalizedVersion = "1.0.0", Instance = true, Dependencies = { new Dependency("app", ">=1.0") } } },
                ["app"] = new() { new PackageVersion { Id = "app", Version = "1.0.0", NormalizedVersion = "1.0.0" } }
            }
        });
        using var dir = new TempDir();
        var registry = new PackageRegistry(dir.Path);
        registry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "app", Version = "1.0.0" } });
        registry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "site", Version = "1.0.0", InstanceName = "Other", Dependencies = { new Dependency("app", ">=1.0") } } });

        // A new instance "Lab" resolved before the installed instance "Other".
        var resolver = new DependencyResolverWithDiff(source, new PackageRegistryAdapter(registry));
        resolver.Add(new Guid[0], "site", VersionQuery.EmptyAggressive, null, "Lab");
        resolver.Add(new Guid[0], "site", VersionQuery.EmptyAggressive, null, "Other");
        var diff = resolver.Resolve().Select(d => $"{d.Action} {d.NewPackage?.PackageId} {d.NewPackage?.InstanceName} {d.InstalledPackage?.InstanceName}").ToList();
        Assert.Equal(new[] { "Nothing app Lab ", "Install site Lab ", "Nothing site Other Other" }, diff);
    }
}

using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class ResolverTests
{
    private static PackageVersion Pv(string id, string version, bool instance = false, params Dependency[] deps) => new PackageVersion
    {
        Id = id, Version = version, NormalizedVersion = SemanticVersion.Parse(version).ToNormalizedString(),
        Instance = instance, Dependencies = deps.ToList()
    };

    private static SourceListAdapter Source(params PackageVersion[] versions) => new SourceListAdapter(new SourceList
    {
        Packages = versions.GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.ToList())
    });

    private static SourceListAdapter AppAndBase(string depQuery) => Source(
        Pv("base", "1.0.0"), Pv("base", "1.1.0"), Pv("base", "2.0.0"),
        Pv("app", "1.0.0"), Pv("app", "1.2.0", false, new Dependency("base", depQuery)));

    [Fact]
    public void Resolver_OrdersDependenciesFirstAndSelectsVersions()
    {
        string Resolve(string depQuery)
        {
            var resolver = new DependencyResolver(AppAndBase(depQuery), new EmptyInstalledAdapter());
            resolver.Add(new Guid[0], "app", VersionQuery.EmptyAggressive, null, null);
            return string.Join(", ", resolver.Resolve().Select(p => $"{p.Id} {p.Version}"));
        }
        // Without modifiers the lowest matching version is taken; "^" takes the highest.
        Assert.Equal("base 1.1.0, app 1.2.0", Resolve(">=1.1"));
        Assert.Equal("base 2.0.0, app 1.2.0", Resolve("^ >=1.1"));
    }

    [Fact]
    public void Resolver_FailsWhenNoVersionFits()
    {
        var resolver = new DependencyResolver(AppAndBase(">=3.0"), new EmptyInstalledAdapter());
        resolver.Add(new Guid[0], "app", VersionQuery.Parse("1.2"), null, null);
        Assert.Throws<DependencyResolverException>(() => resolver.Resolve().ToList());
    }

    [Fact]
    public void ResolverWithDiff_ComparesWithInstalled()
    {
        var installed = new ListInstalledAdapter(new List<PackageInfo> { new PackageInfo { Id = "base", Version = "1.0.0" } });
        var resolver = new DependencyResolverWithDiff(AppAndBase(">=1.1"), installed);
        resolver.Add(new Guid[0], "app", VersionQuery.EmptyAggressive, null, null);
        var diff = resolver.Resolve().Select(d => $"{d.Action} {d.NewPackage.PackageId} {d.InstalledPackage?.Version}").ToList();
        Assert.Equal(new[] { "Update base 1.0.0", "Install app " }, diff);
    }

    [Fact]
    public void ResolverWithVariables_UsesVersionsResolvedFirst()
    {
        var source = Source(Pv("base", "1.1.0", true), Pv("base", "1.4.0", true),
            Pv("app", "1.1.5", true), Pv("app", "1.4.2", true), Pv("app", "1.4.9", true), Pv("app", "2.0.0", true));
        var resolver = new DependencyResolverWithVariables(source, new EmptyInstalledAdapter());
        var none = new VersionQueryWithVariables(VersionQuery.EmptyAggressive);
        resolver.Add(new Guid[0], "base", none, VersionQueryWithVariables.Parse("=1.4.0"), "i1");
        resolver.Add(new Guid[0], "app", none, VersionQueryWithVariables.Parse("^ ${base:parts(2)}"), "i1");
        var resolved = resolver.Resolve().ToDictionary(r => r.PackageId, r => r.PackageVersion.Version);
        Assert.Equal("1.4.9", resolved["app"]);
    }

    [Fact]
    public void DependencyGraph_RevertOnlyLeavesWithOneDependent()
    {
        var graph = new DependencyGraph<string>();
        var root = graph.Add("root", null, "root", null, false);
        var mid = graph.Add("mid", root, "mid", null, false);
        graph.Add("leaf", mid, "leaf", null, false);
        Assert.Throws<InvalidProgramException>(() => graph.Revert("mid"));
        graph.Revert("leaf");
        Assert.False(graph.Exists("leaf"));
        Assert.Empty(mid.DependsOn);
        Assert.Equal(new[] { "root", "mid" }, graph.ResolveDependencyOrder().Reverse());
    }

    [Fact]
    public void ManifestValidation_ReportsMistakeAndNormalisesVersion()
    {
        var manifest = new Manifest { Id = "My-Package", Version = "1.2", Commands = { ["Install"] = "Package.psm1:Install-It" } };
        var error = Assert.Throws<ManifestValidationError>(() => ManifestValidation.ValidateManifest(manifest));
        Assert.Contains("lowercase", error.Message);
        manifest.Id = "my-package";
        ManifestValidation.ValidateManifest(manifest);
        Assert.Equal("1.2.0", ManifestValidation.ValidateVersion(manifest.Version));
        Assert.Throws<ManifestValidationError>(() => ManifestValidation.ValidateVersion("1"));
    }
}

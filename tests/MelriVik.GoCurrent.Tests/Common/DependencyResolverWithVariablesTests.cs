using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class DependencyResolverWithVariablesTests
{
    private static readonly VersionQueryWithVariables None = new VersionQueryWithVariables(VersionQuery.EmptyAggressive);

    private static DependencyResolverWithVariables NewResolver() => new DependencyResolverWithVariables(new SourceListAdapter(new SourceList
    {
        Packages = new[] { "tool 1.4.0", "base 1.1.0", "base 1.4.0", "app 1.1.5", "app 1.4.2", "app 1.4.9", "app 2.0.0" }
            .Select(p => p.Split(' ')).GroupBy(p => p[0])
            .ToDictionary(g => g.Key, g => g.Select(p => new PackageVersion { Id = p[0], Version = p[1], NormalizedVersion = p[1], Instance = true }).ToList())
    }), new EmptyInstalledAdapter());

    private static void Add(DependencyResolverWithVariables resolver, string id, string query, string instance) =>
        resolver.Add(new Guid[0], id, None, VersionQueryWithVariables.Parse(query), instance);

    [Fact]
    public void Resolve_KeepsEachInstanceOfAPackage()
    {
        var resolver = NewResolver();
        Add(resolver, "base", "=1.4.0", "i1");
        Add(resolver, "app", "^ ${base:parts(2)}", "i1");
        Add(resolver, "app", "${base:parts(2)}.2", "i2");
        Add(resolver, "app", "=1.1.5", "i3");
        var apps = resolver.Resolve().Where(r => r.PackageId == "app").Select(r => $"{r.InstanceName} {r.PackageVersion.Version}").OrderBy(s => s);
        Assert.Equal(new[] { "i1 1.4.9", "i2 1.4.2", "i3 1.1.5" }, apps);
    }

    [Fact]
    public void Resolve_VariableOfDeferredPackageIsItsVersion()
    {
        var resolver = NewResolver();
        Add(resolver, "tool", "=1.4.0", "i1");
        Add(resolver, "base", "^ ${tool:parts(2)}", "i1");
        Add(resolver, "app", "^ ${base:parts(2)}", "i1");
        Assert.Equal("1.4.9", resolver.Resolve().Single(r => r.PackageId == "app").PackageVersion.Version);
    }

    [Fact]
    public void Resolve_FailsWhenOneQueryKeepsItsVariable()
    {
        var resolver = NewResolver();
        Add(resolver, "base", "=1.4.0", "i1");
        resolver.Add(new Guid[0], "app", VersionQueryWithVariables.Parse("${base:parts(2)}"), VersionQueryWithVariables.Parse("${missing}"), "i1");
        var error = Assert.Throws<GoCurrentException>(() => resolver.Resolve());
        Assert.Contains("${missing}", error.Message);
    }
}

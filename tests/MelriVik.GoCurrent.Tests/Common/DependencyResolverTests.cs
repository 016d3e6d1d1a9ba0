using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class DependencyResolverTests
{
    private static PackageVersion Pv(string id, string version, params Dependency[] deps) => new PackageVersion
    {
        Id = id, Version = version, NormalizedVersion = SemanticVersion.Parse(version).ToNormalizedString(), Dependencies = deps.ToList()
    };

    [Fact]
    public void Resolve_LastResortSubstituteWithoutVersionFails()
    {
        // "s" replaces "x", which "b" needs at >=2.0; "s" has 1.0 only. Installed "i" holds "s"
        // back until "i" itself is resolved, and installed "k" holds "i" back the same way, so
        // "s" is only tried as a substitute in the last-resort pass.
        var substitute = Pv("s", "1.0.0");
        substitute.SubstituteFor = "x";
        var source = new SourceListAdapter(new SourceList
        {
            Packages = new[]
            {
                Pv("b", "1.0.0", new Dependency("x", ">=2.0")), Pv("x", "2.0.0"), substitute, Pv("i", "1.0.0"), Pv("k", "1.0.0"),
                Pv("a", "1.0.0", new Dependency("s", ">=1.0"), new Dependency("i", ">=1.0"), new Dependency("k", ">=1.0"))
            }.GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.ToList())
        });
        var installed = new ListInstalledAdapter(new List<PackageInfo>
        {
            new PackageInfo { Id = "i", Version = "1.0.0", Dependencies = { new Dependency("s", "=9.0") } },
            new PackageInfo { Id = "k", Version = "1.0.0", Dependencies = { new Dependency("i", "=9.0") } }
        });
        var resolver = new DependencyResolver(source, installed);
        resolver.Add(new Guid[0], "b", VersionQuery.EmptyAggressive, null, null);
        resolver.Add(new Guid[0], "a", VersionQuery.EmptyAggressive, null, null);
        var error = Assert.Throws<DependencyResolverException>(() => resolver.Resolve().ToList());
        Assert.Equal("s", error.PackageId);
    }
}

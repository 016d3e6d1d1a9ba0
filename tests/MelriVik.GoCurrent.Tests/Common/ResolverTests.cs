/*
 * Drives the dependency resolvers over small in-memory package sources: the plain resolver, the
 * one that diffs against installed packages, and the one that expands ${...} variables in version
 * queries. Each test adds root queries with Add, then enumerates Resolve and checks the chosen
 * versions, their order or the error raised. DependencyGraph reverting and manifest validation are
 * checked at the end.
 */
using MelriVik.GoCurrent.Client.Common.Packages;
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
    /// <summary>
    /// NormalizedVersion goes through SemanticVersion.Parse, so version needs at least two numeric
    /// parts; dependencies come after instance, so callers passing them must pass instance too.
    /// </summary>
    private static PackageVersion Pv(string id, string version, bool instance = false, params Dependency[] deps) => new PackageVersion
    {
        Id = id, Version = version, NormalizedVersion = SemanticVersion.Parse(version).ToNormalizedString(),
        Instance = instance, Dependencies = deps.ToList()
    };

    private static SourceListAdapter Source(params PackageVersion[] versions) => new SourceListAdapter(new SourceList
    {
        Packages = versions.GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.ToList())
    });

    /// <summary>
    /// Only app 1.2.0 depends on base, and base has three versions, so the lowest and the highest
    /// match of depQuery can differ.
    /// </summary>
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
            // The output lists base before app, dependencies first; app resolves to 1.2.0, the
            // version that carries the dependency.
            return string.Join(", ", resolver.Resolve().Select(p => $"{p.Id} {p.Version}"));
        }
        // Without modifiers the lowest matching version is taken; "^" takes the highest.
        Assert.Equal("base 1.1.0, app 1.2.0", Resolve(">=1.1"));
        // Both base 1.1.0 and 2.0.0 satisfy >=1.1; the ^ picks 2.0.0.
        Assert.Equal("base 2.0.0, app 1.2.0", Resolve("^ >=1.1"));
    }

    [Fact]
    public void Resolver_FailsWhenNoVersionFits()
    {
        var resolver = new DependencyResolver(AppAndBase(">=3.0"), new EmptyInstalledAdapter());
        // Pins app to 1.2, the only version whose dependency on base must be met; no base version
        // reaches 3.0.
        resolver.Add(new Guid[0], "app", VersionQuery.Parse("1.2"), null, null);
        // ToList forces the whole result, so the failure is raised inside the lambda whether
        // Resolve fails eagerly or while it is enumerated.
        Assert.Throws<DependencyResolverException>(() => resolver.Resolve().ToList());
    }

    [Fact]
    public void ResolverWithDiff_ComparesWithInstalled()
    {
        var installed = new ListInstalledAdapter(new List<PackageInfo> { new PackageInfo { Id = "base", Version = "1.0.0" } });
        var resolver = new DependencyResolverWithDiff(AppAndBase(">=1.1"), installed);
        resolver.Add(new Guid[0], "app", VersionQuery.EmptyAggressive, null, null);
        var diff = resolver.Resolve().Select(d => $"{d.Action} {d.NewPackage.PackageId} {d.InstalledPackage?.Version}").ToList();
        // base moves from installed 1.0.0 to 1.1.0, the lowest match of >=1.1, so it is an Update;
        // app is not installed, so it is an Install whose null InstalledPackage prints as nothing.
        Assert.Equal(new[] { "Update base 1.0.0", "Install app " }, diff);
    }

    [Fact]
    public void ResolverWithVariables_UsesVersionsResolvedFirst()
    {
        var source = Source(Pv("base", "1.1.0", true), Pv("base", "1.4.0", true),
            Pv("app", "1.1.5", true), Pv("app", "1.4.2", true), Pv("app", "1.4.9", true), Pv("app", "2.0.0", true));
        var resolver = new DependencyResolverWithVariables(source, new EmptyInstalledAdapter());
        var none = new VersionQueryWithVariables(VersionQuery.EmptyAggressive);
        // The none query is the third argument, so only the fourth argument constrains each
        // package.
        resolver.Add(new Guid[0], "base", none, VersionQueryWithVariables.Parse("=1.4.0"), "i1");
        // base resolves to 1.4.0 and parts(2) turns it into 1.4, so the query becomes ^ 1.4; of
        // 1.4.2 and 1.4.9 the ^ takes 1.4.9, while 1.1.5 and 2.0.0 fall outside.
        resolver.Add(new Guid[0], "app", none, VersionQueryWithVariables.Parse("^ ${base:parts(2)}"), "i1");
        var resolved = resolver.Resolve().ToDictionary(r => r.PackageId, r => r.PackageVersion.Version);
        Assert.Equal("1.4.9", resolved["app"]);
    }

    [Fact]
    public void Resolve_LastResortSubstituteWithoutVersionFails()
    {
        // "s" replaces "x", which "b" needs at >=2.0; "s" has 1.0 only. Installed "i" holds "s"
        // back until "i" itself is resolved, and installed "k" holds "i" back the same way, so
        // "s" is only tried as a substitute in the last-resort pass.
        var substitute = Pv("s", "1.0.0");
        substitute.SubstituteFor = "x";
        var source = Source(Pv("b", "1.0.0", false, new Dependency("x", ">=2.0")), Pv("x", "2.0.0"), substitute, Pv("i", "1.0.0"), Pv("k", "1.0.0"),
            Pv("a", "1.0.0", false, new Dependency("s", ">=1.0"), new Dependency("i", ">=1.0"), new Dependency("k", ">=1.0")));
        var installed = new ListInstalledAdapter(new List<PackageInfo>
        {
            new PackageInfo { Id = "i", Version = "1.0.0", Dependencies = { new Dependency("s", "=9.0") } },
            new PackageInfo { Id = "k", Version = "1.0.0", Dependencies = { new Dependency("i", "=9.0") } }
        });
        var resolver = new DependencyResolver(source, installed);
        resolver.Add(new Guid[0], "b", VersionQuery.EmptyAggressive, null, null);
        resolver.Add(new Guid[0], "a", VersionQuery.EmptyAggressive, null, null);
        var error = Assert.Throws<DependencyResolverException>(() => resolver.Resolve().ToList());
        // The error points at s, not at x or at the installed packages holding it back.
        Assert.Equal("s", error.PackageId);
    }

    [Fact]
    public void ResolverWithDiff_MatchesInstancePackagesByInstance()
    {
        // site is an instance package depending on app, which is not an instance package.
        var source = Source(Pv("site", "1.0.0", true, new Dependency("app", ">=1.0")), Pv("app", "1.0.0"));
        using var dir = new TempDir();
        var registry = new PackageRegistry(dir.Path);
        registry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "app", Version = "1.0.0" } });
        registry.UpdateInstalled(new PackageContext { Package = new PackageInfo { Id = "site", Version = "1.0.0", InstanceName = "Other", Dependencies = { new Dependency("app", ">=1.0") } } });

        // A new instance "Lab" resolved before the installed instance "Other".
        var resolver = new DependencyResolverWithDiff(source, new PackageRegistryAdapter(registry));
        resolver.Add(new Guid[0], "site", VersionQuery.EmptyAggressive, null, "Lab");
        resolver.Add(new Guid[0], "site", VersionQuery.EmptyAggressive, null, "Other");
        var diff = resolver.Resolve().Select(d => $"{d.Action} {d.NewPackage?.PackageId} {d.NewPackage?.InstanceName} {d.InstalledPackage?.InstanceName}").ToList();
        // app appears once, as Nothing under Lab, the instance resolved first, and its installed
        // record has no instance name; Lab is new, so Install, and Other matches the installed
        // instance of that name, so Nothing.
        Assert.Equal(new[] { "Nothing app Lab ", "Install site Lab ", "Nothing site Other Other" }, diff);
    }

    /// <summary>
    /// Every package is an instance package; tool has only 1.4.0, base 1.1.0 and 1.4.0, and app
    /// four versions across 1.1, 1.4 and 2.0.
    /// </summary>
    private static DependencyResolverWithVariables VariablesResolver() => new DependencyResolverWithVariables(
        Source(new[] { "tool 1.4.0", "base 1.1.0", "base 1.4.0", "app 1.1.5", "app 1.4.2", "app 1.4.9", "app 2.0.0" }
            .Select(p => p.Split(' ')).Select(p => Pv(p[0], p[1], true)).ToArray()), new EmptyInstalledAdapter());

    private static void AddUserQuery(DependencyResolverWithVariables resolver, string id, string query, string instance) =>
        resolver.Add(new Guid[0], id, new VersionQueryWithVariables(VersionQuery.EmptyAggressive), VersionQueryWithVariables.Parse(query), instance);

    [Fact]
    public void ResolverWithVariables_KeepsEachInstanceOfAPackage()
    {
        var resolver = VariablesResolver();
        AddUserQuery(resolver, "base", "=1.4.0", "i1");
        AddUserQuery(resolver, "app", "^ ${base:parts(2)}", "i1");
        // i2 adds no base of its own, yet ${base:parts(2)} still yields 1.4, so the query is
        // 1.4.2, and only app 1.4.2 lies in the range it starts.
        AddUserQuery(resolver, "app", "${base:parts(2)}.2", "i2");
        AddUserQuery(resolver, "app", "=1.1.5", "i3");
        var apps = resolver.Resolve().Where(r => r.PackageId == "app").Select(r => $"{r.InstanceName} {r.PackageVersion.Version}").OrderBy(s => s);
        Assert.Equal(new[] { "i1 1.4.9", "i2 1.4.2", "i3 1.1.5" }, apps);
    }

    [Fact]
    public void ResolverWithVariables_VariableOfDeferredPackageIsItsVersion()
    {
        var resolver = VariablesResolver();
        AddUserQuery(resolver, "tool", "=1.4.0", "i1");
        // base's own query holds a variable, so base waits for tool: 1.4.0 gives ^ 1.4, which
        // picks base 1.4.0.
        AddUserQuery(resolver, "base", "^ ${tool:parts(2)}", "i1");
        AddUserQuery(resolver, "app", "^ ${base:parts(2)}", "i1");
        // app's variable then reads base's resolved 1.4.0, giving ^ 1.4 and app 1.4.9.
        Assert.Equal("1.4.9", resolver.Resolve().Single(r => r.PackageId == "app").PackageVersion.Version);
    }

    [Fact]
    public void ResolverWithVariables_FailsWhenOneQueryKeepsItsVariable()
    {
        var resolver = VariablesResolver();
        AddUserQuery(resolver, "base", "=1.4.0", "i1");
        // The third query resolves through base, but the fourth names a package that is never
        // added.
        resolver.Add(new Guid[0], "app", VersionQueryWithVariables.Parse("${base:parts(2)}"), VersionQueryWithVariables.Parse("${missing}"), "i1");
        // No ToList here: the exception comes from the Resolve call itself.
        var error = Assert.Throws<GoCurrentException>(() => resolver.Resolve());
        Assert.Contains("${missing}", error.Message);
    }

    [Fact]
    public void DependencyGraph_RevertOnlyLeavesWithOneDependent()
    {
        var graph = new DependencyGraph<string>();
        // Each Add names its parent, so root depends on mid and mid on leaf.
        var root = graph.Add("root", null, "root", null, false);
        var mid = graph.Add("mid", root, "mid", null, false);
        graph.Add("leaf", mid, "leaf", null, false);
        // mid still depends on leaf, so it cannot be reverted.
        Assert.Throws<InvalidProgramException>(() => graph.Revert("mid"));
        graph.Revert("leaf");
        Assert.False(graph.Exists("leaf"));
        Assert.Empty(mid.DependsOn);
        // Reversed, so ResolveDependencyOrder itself lists mid before root, dependencies first.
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
        // A two-part version is accepted and padded to three parts, while a single part is
        // rejected.
        Assert.Equal("1.2.0", ManifestValidation.ValidateVersion(manifest.Version));
        Assert.Throws<ManifestValidationError>(() => ManifestValidation.ValidateVersion("1"));
    }
}

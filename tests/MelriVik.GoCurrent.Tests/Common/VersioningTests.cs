/*
 * Checks the semantic version types: how SemanticVersion parses, compares, formats and serializes,
 * when a version satisfies a range, and how two ranges intersect. It also checks how VersionQuery
 * modifiers and comma-separated priority levels pick versions, and how variable functions in
 * queries expand.
 */
using System.Runtime.Serialization;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class VersioningTests
{
    [Fact]
    public void SemanticVersion_ParsesComparesAndFormats()
    {
        var v = SemanticVersion.Parse("1.2.3.4-beta.2+build5");
        Assert.Equal("beta.2", v.PreRelease);
        // ToString(true, false) keeps the pre-release and drops the build; GetFront drops both.
        Assert.Equal("1.2.3.4-beta.2", v.ToString(true, false));
        Assert.Equal("1.2.3.4", v.GetFront().ToString());
        // A zero fourth part disappears from the normalized form.
        Assert.Equal("1.0.0", SemanticVersion.Parse("1.0.0.0").ToNormalizedString());
        Assert.True(SemanticVersion.Parse("1.0") == SemanticVersion.Parse("1.0.0"));
        // Numeric pre-release parts compare as numbers, so beta.2 sorts before beta.10, and a
        // pre-release sorts before its release.
        Assert.True(SemanticVersion.Parse("1.0-beta.2") < SemanticVersion.Parse("1.0-beta.10"));
        Assert.True(SemanticVersion.Parse("1.0-rc") < SemanticVersion.Parse("1.0"));
        // Parts compare numerically: 10 beats 9.
        Assert.True(SemanticVersion.Parse("1.10") > SemanticVersion.Parse("1.9.9"));
        // The last given part is stepped: 3.6 becomes 3.7, with no third part added.
        Assert.Equal("3.7", IncrementHelpers.IncrementSemanticVersion(SemanticVersion.Parse("3.6")).ToString());

        var list = new List<SemanticVersion> { SemanticVersion.Parse("2.0"), SemanticVersion.Parse("1.0-a"), SemanticVersion.Parse("1.0") };
        list.Sort();
        Assert.Equal("1.0-a 1.0 2.0", string.Join(" ", list));

        FormatException e = Assert.ThrowsAny<FormatException>(() => SemanticVersion.Parse("1"));
        // SemanticVersionParseException derives from FormatException; TryParse reports failure
        // with false instead of throwing.
        Assert.IsType<SemanticVersionParseException>(e);
        Assert.False(SemanticVersion.TryParse("1.x", out _));

        // WCF messages carry it as a data contract.
        var serializer = new DataContractSerializer(typeof(SemanticVersion));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, v);
        stream.Position = 0;
        // The data contract round trip keeps the build metadata.
        Assert.Equal("1.2.3.4-beta.2+build5", serializer.ReadObject(stream).ToString());
        // In JSON it is a plain string.
        Assert.Equal("\"3.6\"", Newtonsoft.Json.JsonConvert.SerializeObject(SemanticVersion.Parse("3.6")));
        Assert.Equal(v, Newtonsoft.Json.JsonConvert.DeserializeObject<SemanticVersion>("\"1.2.3.4-beta.2+build5\""));
    }

    [Fact]
    public void VersionRange_Satisfies()
    {
        bool Satisfies(string range, string version, bool preReleases = false) =>
            SemanticVersionRange.Satisfies(SemanticVersion.Parse(version), VersionRange.Parse(range).Range, preReleases);
        // A bare version is the range of the versions it starts.
        Assert.True(Satisfies("3.6", "3.6.9"));
        // 3.7.0 is not one of the versions that 3.6 starts.
        Assert.False(Satisfies("3.6", "3.7.0"));
        // || joins alternatives, and 3.0.1 falls in the second.
        Assert.True(Satisfies(">=1.0 <2.0 || 3.0", "3.0.1"));
        // Pre-releases only where a bound or a label filter names them.
        Assert.False(Satisfies(">=1.0 <2.0", "1.5-beta"));
        Assert.True(Satisfies(">=1.5-beta <2.0", "1.5-beta.2"));
        Assert.True(Satisfies("*-beta", "1.5-beta.2"));
        // R does not match 1.5-beta.2 even with pre-releases allowed.
        Assert.False(Satisfies("R", "1.5-beta.2", true));
    }

    [Fact]
    public void RangeIntersection_NarrowsOrReportsConflict()
    {
        var both = SemanticVersionRangeIntersection.Intersection(VersionRange.Parse(">=1.0 <3.0").Range, VersionRange.Parse(">1.5").Range);
        // Each bound comes from the tighter side: >1.5 from the second range, <3.0 from the first.
        Assert.Equal(">1.5 <3.0", both.ToString());
        Assert.Null(SemanticVersionRangeIntersection.Intersection(VersionRange.Parse("<1.0").Range, VersionRange.Parse(">=2.0").Range));
        // Bounds meeting at one version collapse to =2.0.
        Assert.Equal("=2.0", SemanticVersionRangeIntersection.Intersection(VersionRange.Parse(">=2.0").Range, VersionRange.Parse("<=2.0").Range).ToString());
    }

    [Fact]
    public void VersionQuery_ParsesModifiersAndPriorityLevels()
    {
        var versions = new[] { "1.0", "1.5", "2.0", "2.1-beta" }.Select(SemanticVersion.Parse).ToList();

        var query = VersionQuery.Parse("-^ >=3.0 , <2.0");
        // - clears Aggressive and ^ sets SelectLatest; the comma separates two priority levels.
        Assert.False(query.Aggressive);
        Assert.True(query.SelectLatest);
        // The first level matches nothing, so the second one decides.
        Assert.Equal(new[] { "1.0", "1.5" }, query.GetByPriority(versions, v => v).Select(v => v.ToString()));
        Assert.Equal(query.ToString(), VersionQuery.Parse(query.ToString()).ToString());

        // The * lets the pre-release 2.1-beta through >2.0; without it, 2.1-beta fails.
        Assert.Equal(new[] { "2.1-beta" }, VersionQuery.Parse("* >2.0").GetByPriority(versions, v => v).Select(v => v.ToString()));
        Assert.False(VersionQuery.Parse(">2.0").Satisfies(versions[3]));
        // !- is not an accepted modifier combination.
        Assert.False(VersionQuery.TryParse("!- 1.0", out _));

        var intersection = VersionQuery.Intersection(VersionQuery.Parse(">=1.0"), VersionQuery.Parse("^ <2.0"));
        // The intersection keeps the ^ from the second query and both bounds: 1.5 fits, 2.0 does
        // not.
        Assert.True(intersection.SelectLatest);
        Assert.True(intersection.Satisfies(versions[1]) && !intersection.Satisfies(versions[2]));
        Assert.Null(VersionQuery.Intersection(VersionQuery.Parse("<1.0"), VersionQuery.Parse(">2.0")));
    }

    [Fact]
    public void VersionQueryWithVariables_ResolvesFunctions()
    {
        var query = VersionQueryWithVariables.Parse("^ ${base:parts(2)}");
        // A query holding a variable has no VersionQuery until it is resolved.
        Assert.Null(query.VersionQuery);
        Assert.False(query.IsResolved());
        var cache = new Dictionary<string, string> { { "base", "1.4.7" } };
        // parts(2) keeps the first two parts of 1.4.7; nextmajor and nextminor step one part and
        // zero the rest.
        Assert.Equal("^ 1.4", VariableResolver.ResolveVariablesInString(query.RawVersionQuery, cache));
        Assert.Equal("2.0.0", VariableResolver.ResolveVariablesInString("${base:nextmajor}", cache));
        Assert.Equal("1.5.0", VariableResolver.ResolveVariablesInString("${base:nextminor}", cache));
    }
}

/*
 * Checks that intersecting ranges whose bounds meet at one version collapses them to that version.
 */
using MelriVik.GoCurrent.Common.SemanticVersioning;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class SemanticVersionRangeIntersectionTests
{
    [Fact]
    public void Intersection_BoundsCollapsedToOneVersionKeepOtherItems()
    {
        string Intersect(string a, string b) =>
            SemanticVersionRangeIntersection.Intersection(VersionRange.Parse(a).Range, VersionRange.Parse(b).Range)?.ToString();
        // The R item survives the collapse; a collapsed =2.0 against =3.0 gives null.
        Assert.Equal("=2.0 R", Intersect(">=2.0 R", "<=2.0"));
        Assert.Null(Intersect(">=2.0 <=2.0", "=3.0"));
    }
}

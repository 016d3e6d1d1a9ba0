/*
 * Checks the nextpatch and nextprerelease variable functions: 5 becomes 5.0.1, and beta.9 steps
 * numerically to beta.10.
 */
using MelriVik.GoCurrent.Common.Packages;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class VersionHelpersTests
{
    [Fact]
    public void NextPatchAndNextPreRelease_StepTheNumber()
    {
        var versions = new Dictionary<string, string> { ["one"] = "5", ["pre"] = "1.0-beta.9" };
        Assert.Equal("5.0.1 1.0-beta.10", VariableResolver.ResolveVariablesInString("${one:nextpatch} ${pre:nextprerelease}", versions));
    }
}

/*
 * Checks that OrderByDependencies ends when packages depend on each other. With a depending on b
 * and b on a, it returns b before a instead of looping forever.
 */
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Utils;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class ExtensionHelpersTests
{
    [Fact]
    public void OrderByDependencies_EndsOnADependencyCycle()
    {
        var a = new PackageVersion { Id = "a", Version = "1.0.0", Dependencies = new List<Dependency> { new Dependency("b", "1.0.0") } };
        var b = new PackageVersion { Id = "b", Version = "1.0.0", Dependencies = new List<Dependency> { new Dependency("a", "1.0.0") } };

        Assert.Equal(new[] { "b", "a" }, new[] { a, b }.OrderByDependencies().Select(p => p.Id));
    }
}

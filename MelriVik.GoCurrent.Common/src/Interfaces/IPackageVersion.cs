using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Interfaces
{
    /// <summary>
    /// One version of a package as the resolver sees it, listed by a server or installed.
    /// </summary>
    public interface IPackageVersion
    {
        string Id { get; }
        string Name { get; }
        string Version { get; }
        string SubstituteFor { get; }
        string Hash { get; }
        bool Instance { get; }
        bool AlwaysUpdateDependencies { get; }
        List<Dependency> Dependencies { get; }

        SemanticVersion GetVersion();
    }
}

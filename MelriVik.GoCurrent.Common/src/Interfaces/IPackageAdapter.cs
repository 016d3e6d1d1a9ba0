using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Interfaces
{
    /// <summary>
    /// A source of package versions for the resolver.
    /// </summary>
    public interface IPackageAdapter
    {
        /// <summary>
        /// Versions of packageId that the query accepts, from the given servers first.
        /// </summary>
        IEnumerable<IPackageVersion> GetCandidates(Guid[] servers, string packageId, VersionQuery versionQuery);

        /// <summary>
        /// The server that gave the candidates of the last GetCandidates call.
        /// </summary>
        Guid? LastServer { get; }
    }

    /// <summary>
    /// Typed source; covariant, so an adapter of PackageVersion serves where one of IPackageVersion
    /// is expected.
    /// </summary>
    public interface IPackageAdapter<out T> : IPackageAdapter where T : IPackageVersion
    {
        new IEnumerable<T> GetCandidates(Guid[] servers, string packageId, VersionQuery versionQuery);
    }
}

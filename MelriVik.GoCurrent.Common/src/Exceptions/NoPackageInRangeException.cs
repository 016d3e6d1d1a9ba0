/*
 * A dependency resolution failure with only a message, so PackageId and Constraints stay null.
 */
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class NoPackageInRangeException : DependencyResolverException
    {
        public NoPackageInRangeException(string message) : base(message) { }
    }
}

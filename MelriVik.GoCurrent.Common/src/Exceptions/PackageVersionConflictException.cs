/*
 * A message-only GoCurrentException subtype that callers can catch apart from other library
 * errors.
 */
namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class PackageVersionConflictException : GoCurrentException
    {
        public PackageVersionConflictException(string message) : base(message) { }
    }
}

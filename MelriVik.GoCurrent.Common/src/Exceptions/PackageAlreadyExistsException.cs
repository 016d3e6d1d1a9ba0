/*
 * A message-only GoCurrentException subtype that callers can catch apart from other library
 * errors.
 */
namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class PackageAlreadyExistsException : GoCurrentException
    {
        public PackageAlreadyExistsException(string message) : base(message) { }
    }
}

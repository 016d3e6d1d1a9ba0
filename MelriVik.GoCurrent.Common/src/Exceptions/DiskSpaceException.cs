/*
 * Signals that a drive lacks the free space the size check requires.
 */
namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class DiskSpaceException : GoCurrentException
    {
        public DiskSpaceException(string message) : base(message) { }
    }
}

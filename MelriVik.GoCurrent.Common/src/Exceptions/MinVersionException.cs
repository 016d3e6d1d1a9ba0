/*
 * A GoCurrentException subtype that carries only a message and can be caught by its own type.
 */
namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class MinVersionException : GoCurrentException
    {
        public MinVersionException(string message) : base(message) { }
    }
}

/*
 * Serves as the serializable base for the library's own errors; its constructors pass the message
 * and inner exception through to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    [Serializable]
    public class GoCurrentException : Exception
    {
        public GoCurrentException() { }
        public GoCurrentException(string message) : base(message) { }
        public GoCurrentException(string message, Exception inner) : base(message, inner) { }
        protected GoCurrentException(SerializationInfo info, StreamingContext context) { }
    }
}

/*
 * Leveled output sink that Logger forwards every call to, exception included.
 */
using System;

namespace MelriVik.Libraries.Logger
{
    public interface ILogAdapter
    {
        LogLevel LogLevel { get; }
        void Write(string message, LogLevel logLevel);
        void Write(string message, Exception exception, LogLevel logLevel);
    }
}

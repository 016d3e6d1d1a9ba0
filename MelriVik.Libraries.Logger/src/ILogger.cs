/*
 * Logging contract implemented by Logger and SimpleLogger, whose Debug, Info, Warning and Error
 * shortcuts each fix the level passed to Write.
 */
using System;

namespace MelriVik.Libraries.Logger
{
    public interface ILogger
    {
        LogLevel LogLevel { get; }
        void Write(string message, LogLevel logLevel);
        void Write(string message, Exception exception, LogLevel logLevel);

        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(Exception e, string message = null);
        void Error(string message);
    }
}

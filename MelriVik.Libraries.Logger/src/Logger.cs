/*
 * Passes every call straight to an ILogAdapter, mapping each shortcut method to its LogLevel;
 * filtering and formatting are left to the adapter.
 */
using System;

namespace MelriVik.Libraries.Logger
{
    public class Logger : ILogger
    {
        private readonly ILogAdapter _adapter;

        public Logger(ILogAdapter adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// Reported level is the adapter's own, so configuring it means configuring the adapter.
        /// </summary>
        public LogLevel LogLevel => _adapter.LogLevel;

        public void Write(string message, LogLevel logLevel)
        {
            _adapter.Write(message, logLevel);
        }

        public void Write(string message, Exception exception, LogLevel logLevel)
        {
            _adapter.Write(message, exception, logLevel);
        }

        public void Debug(string message)
        {
            _adapter.Write(message, LogLevel.Debug);
        }

        /// <summary>
        /// Info maps to Informational, the enum's name for this level.
        /// </summary>
        public void Info(string message)
        {
            _adapter.Write(message, LogLevel.Informational);
        }

        public void Warning(string message)
        {
            _adapter.Write(message, LogLevel.Warning);
        }

        /// <summary>
        /// A null message is passed on unchanged together with the exception.
        /// </summary>
        public void Error(Exception e, string message = null)
        {
            _adapter.Write(message, e, LogLevel.Error);
        }

        public void Error(string message)
        {
            _adapter.Write(message, LogLevel.Error);
        }
    }
}

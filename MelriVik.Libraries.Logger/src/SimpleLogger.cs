/*
 * Filters messages by level, stamps each with level, thread id, date and time, and hands one
 * string to an ISimpleLogAdapter. Calls with an exception first build multi-line text from the
 * message and the whole inner-exception chain, then go through the same filtered Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelriVik.Libraries.Logger
{
    public class SimpleLogger : ILogger
    {
        private readonly ISimpleLogAdapter _logAdapter;

        /// <summary>
        /// Starts at Informational, so Debug calls are dropped unless it changes.
        /// </summary>
        public LogLevel LogLevel { get; private set; } = LogLevel.Informational;

        public SimpleLogger(ISimpleLogAdapter logAdapter)
        {
            _logAdapter = logAdapter;
        }

        public void Write(string message, LogLevel logLevel)
        {
            // Enum order decides: with Informational (1), Debug (0) returns here while Warning (2)
            // and Error (3) pass.
            if(logLevel < LogLevel)
            {
                return;
            }

            // D4 pads the managed thread id to four digits, for example 7 becomes 0007.
            var id = Thread.CurrentThread.ManagedThreadId.ToString("D4");
            var date = DateTime.Now.ToShortDateString();
            var time = DateTime.Now.ToLongTimeString();

            _logAdapter.Write($"{logLevel} {id} {date} {time} => {message}");
        }

        private void AppendException(Exception exception, List<string> lines, int level = 0)
        {
            // Two spaces per nesting level: an inner exception at level 1 is indented by two, its
            // own inner one by four.
            string padding = string.Concat(Enumerable.Repeat("  ", level));

            lines.Add($"{padding}Exception Message: {exception.Message}");

            if (!string.IsNullOrEmpty(exception.StackTrace))
            {
                lines.Add($"{padding}Stack Trace:{ exception.StackTrace}");
            }

            if (exception.InnerException != null)
            {
                lines.Add($"{padding}Inner exception:");
                AppendException(exception.InnerException, lines, level + 1);
            }
        }

        public void Write(string message, Exception exception, LogLevel logLevel)
        {
            // The exception text is built before the level check in Write, so it is built even
            // when the message is then dropped.
            List<string> lines = new List<string>(){ message };
            AppendException(exception, lines, level: 0);
            Write(String.Join(Environment.NewLine, lines), logLevel);
        }

        public void Debug(string message)
        {
            Write(message, LogLevel.Debug);
        }

        public void Info(string message)
        {
            Write(message, LogLevel.Informational);
        }

        public void Warning(string message)
        {
            Write(message, LogLevel.Warning);
        }

        public void Error(Exception e, string message = null)
        {
            Write(message, e, LogLevel.Error);
        }

        public void Error(string message)
        {
            Write(message, LogLevel.Error);
        }
    }
}

/*
 * A library exception that can also carry a numeric exit code, with or without an inner exception.
 */
using System;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class WinUserManagementException : GoCurrentException
    {
        public WinUserManagementException() { }
        public WinUserManagementException(string message) : base(message) { }

        /// <summary>
        /// ExitCode stays 0 for the constructors that do not take one.
        /// </summary>
        public WinUserManagementException(string message, long exitCode) : base(message) => ExitCode = exitCode;
        public WinUserManagementException(string message, long exitCode, Exception inner) : base(message, inner) => ExitCode = exitCode;
        public WinUserManagementException(string message, Exception inner) : base(message, inner) { }

        public long ExitCode { get; set; }
    }
}

using System;
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Common.Models;

namespace MelriVik.GoCurrent.Client.Common.Utils
{
    /// <summary>
    /// Only a single-inner AggregateException is unwrapped; ones with several inner exceptions are
    /// reported as they are.
    /// </summary>
    public static class PsExtensions
    {
        /// <summary>
        /// Converts an exception into a readable error report containing both exception and PowerShell's
        /// specific info related to the error.
        /// </summary>
        public static ErrorReport ToErrorReport(this Exception e)
        {
            // PowerShell wraps its errors into AggregateExceptions while Exec() is being run on a thread.
            // Unwrapping that exception to access its inner count.
            // https://stackoverflow.com/questions/751484/why-cant-i-catch-an-exception-thrown-by-executing-sqlcommand-in-a-separate-threa#answer-751507
            if (e is AggregateException ae && ae.InnerExceptions.Count == 1)
                e = ae.InnerExceptions.First();

            // If the exception comes from PowerShell.Invoke(), it should contain additional PowerShell info.
            var pe = e as RuntimeException;

            // Message prefers the PowerShell error record's message, falling back to the
            // exception's own; the .NET stack trace is always taken from the unwrapped exception.
            return new ErrorReport()
            {
                Message = pe?.ErrorRecord?.Exception?.Message ?? e.Message,
                StackTrace = e.StackTrace,
                ScriptStackTrace = pe?.ErrorRecord?.ScriptStackTrace
            };
        }
    }
}

/*
 * Turns exceptions into PowerShell ErrorRecords and writes them to a cmdlet. ConvertToErrorRecord
 * first unwraps an AggregateException. For REST ApiExceptions it then prefers the server's
 * problem-details text and uses the HTTP status name as the error id. For other exceptions the
 * message is the whole chain of inner exceptions. The extension methods log through the shared
 * logger before writing, and WriteAsErrorRecordIfError lets a caller branch on the failure a
 * RestClientWrapper captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.UpdateService.Common.Cmdlets.Helpers
{
    public static class ExceptionHelpers
    {
        /// <summary>
        /// Converts Exception to ErrorRecord, using server error message if the Exception is of ApiException type
        /// with ValidationProblemDetails or ProblemDetails payload.
        /// </summary>
        public static ErrorRecord ConvertToErrorRecord(Exception exception)
        {
            string errorDetail = exception.Message;
            string errorId = "Error";

            // Get inner exception if AggregateException
            if (exception is AggregateException ag && ag.InnerException != null)
            {
                // Only InnerException, the first aggregated error, is kept, and the recursion goes
                // on through nested AggregateExceptions.
                return ConvertToErrorRecord(ag.InnerException);
            }

            if (exception is ApiException apiEx)
            {
                errorDetail = apiEx.Message;
                if (exception is ApiException<ValidationProblemDetails> valEx)
                {
                    // Detail is preferred, then Title, then the exception's own message.
                    var detail = valEx.Result?.Detail;
                    if (detail == null)
                    {
                        detail = valEx.Result?.Title ?? apiEx.Message;
                    }
                    errorDetail = detail;
                }
                if (exception is ApiException<ProblemDetails> probEx)
                {
                    var detail = probEx.Result?.Detail;
                    if (detail == null)
                    {
                        detail = probEx.Result?.Title ?? apiEx.Message;
                    }
                    errorDetail = detail;

                    // An "errors" object adds one line per field, so {"Name":["is required","too
                    // long"]} appends "  Name: is required, too long".
                    if (probEx.Result?.AdditionalProperties?.ContainsKey("errors") == true
                        && probEx.Result?.AdditionalProperties?["errors"] is Newtonsoft.Json.Linq.JObject errorsTree)
                    {
                        var errorMessage = string.Join("\n", errorsTree.Properties().Select(p => $"  {p.Name}: {string.Join(", ", p.Value.Select(v => v.ToString()))}"));
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            errorDetail += $"\n{errorMessage}";
                        }
                    }
                }
                else if (apiEx.StatusCode == 500) // Override message to avoid returning server StackTrace
                {
                    errorDetail = "Unexpected error on server.";
                }

                // A status of 404 becomes "NotFound", and a code with no enum name becomes its
                // number as text.
                errorId = ((System.Net.HttpStatusCode) apiEx.StatusCode).ToString(); 
            }
            else
            {
                errorDetail = GetAllMessages(exception);
            }

            // Every record uses the WriteError category and no target object, and ErrorDetails
            // carries the text shown to the user while the original exception is kept.
            return new ErrorRecord(exception, errorId, ErrorCategory.WriteError, null)
            {
                ErrorDetails = new ErrorDetails(errorDetail)
            };
        }

        private static string GetAllMessages(Exception exception)
        {
            // An outer "Failed" with an inner "Timeout." yields "Failed.\n  - Timeout.".
            var list = new List<string> { EndWithDot(exception.Message) };
            while (exception.InnerException != null)
            {
                list.Add($"  - {EndWithDot(exception.InnerException.Message)}");
                exception = exception.InnerException;

            }
            return string.Join("\n", list);
        }

        private static string EndWithDot(string message)
        {
            return message.EndsWith(".") ? message : $"{message}.";
        }

        public static bool WriteAsErrorRecordIfError(this RestClientWrapper restWrapper, Cmdlet cmdlet, string message = null)
        {
            var hasExceptions = restWrapper.Exception != null;
            // Logs and writes only when an exception was captured, and returns true exactly when
            // it wrote one.
            restWrapper.Exception?.WriteAsErrorRecord(cmdlet, message);
            return hasExceptions;
        }

        public static void WriteAsErrorRecord(this Exception exception, Cmdlet cmdlet, string message = null)
        {
            // The message argument goes only to the log, because the record shown to the user is
            // built from the exception alone.
            Log.Instance.Error(exception, message);
            cmdlet.WriteError(ConvertToErrorRecord(exception));
        }
    }
}

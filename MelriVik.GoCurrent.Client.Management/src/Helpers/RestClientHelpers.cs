/*
 * Turns exceptions from REST calls into PowerShell error records, taking the most specific message
 * and the HTTP status name out of API exceptions.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.UpdateService.Common.Rest;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Management.Automation;
using System.Net;

namespace MelriVik.GoCurrent.Client.Management.Helpers
{
    public class RestClientHelpers
    {
        public static ErrorRecord ConvertToErrorRecord(Exception exception)
        {
            string message = exception.Message;
            // Stays "Error" for anything that is not an ApiException.
            string? errorId = "Error";

            // Recursive, so nested AggregateExceptions are unwrapped down to the first inner
            // exception that is not an aggregate.
            if (exception is AggregateException aggregateException && aggregateException.InnerException is not null)
            {
                return ConvertToErrorRecord(aggregateException.InnerException);
            }

            if (exception is ApiException apiException)
            {
                message = apiException.Message;
                if (exception is ApiException<ProblemDetails> apiExceptionWithResult)
                {
                    // Detail is preferred, then Title, then the exception message.
                    message = apiExceptionWithResult.Result?.Detail ??
                              apiExceptionWithResult.Result?.Title ?? apiException.Message;

                    if (apiExceptionWithResult.Result?.AdditionalProperties?.ContainsKey("errors") == true)
                    {
                        if (apiExceptionWithResult.Result?.AdditionalProperties?["errors"] is JObject errorsObject)
                        {
                            // Example: errors {"Name": ["required", "too long"]} appends the line
                            // "  Name: required, too long".
                            string errors = string.Join("\n",
                                errorsObject.Properties().Select(p =>
                                    $"  {p.Name}: {string.Join(", ", p.Value)}"));

                            if (!string.IsNullOrEmpty(errors))
                            {
                                message += "\n" + errors;
                            }
                        }
                    }
                }
                else if (apiException.StatusCode == 500)
                {
                    message = "Unexpected error on server.";
                }

                // Example: status 404 gives the id "NotFound"; a code with no enum name gives its
                // number as text.
                errorId = ((HttpStatusCode)apiException.StatusCode).ToString();
            }

            return new ErrorRecord(new GoCurrentException(message, exception), errorId, ErrorCategory.WriteError, null);
        }
    }
}

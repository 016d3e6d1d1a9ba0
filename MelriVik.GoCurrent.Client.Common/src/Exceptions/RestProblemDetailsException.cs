/*
 * Wraps a REST ApiException carrying ProblemDetails as a GoCurrentException that remembers the
 * source server and the HTTP status code. Create picks a subclass from the status code so callers
 * can catch not-found and bad-request failures separately.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Exceptions;

public class RestProblemDetailsException : GoCurrentException
{
    public Guid ServerId { get; set; }

    public int StatusCode { get; private set; }

    /// <summary>
    /// The message falls back from Detail to Title to the wrapped exception's own message. The
    /// original exception is kept as the inner exception.
    /// </summary>
    public RestProblemDetailsException(ApiException<ProblemDetails> problemDetailsException, Guid serverId) : base(problemDetailsException.Result.Detail ?? problemDetailsException.Result.Title ?? problemDetailsException.Message, problemDetailsException)
    {
        ServerId    = serverId;
        StatusCode  = problemDetailsException.StatusCode;
    }

    public static RestProblemDetailsException Create(ApiException<ProblemDetails> problemDetailsException, Guid serverId)
    {
        if (problemDetailsException == null)
            throw new InvalidOperationException();

        // A status of 404 gives RestNotFoundException, 400 gives RestBadRequestException, and any
        // other status, such as 500, gives the base type.
        return problemDetailsException.StatusCode switch
        {
            404 => new RestNotFoundException(problemDetailsException, serverId),
            400 => new RestBadRequestException(problemDetailsException, serverId),
            _ => new RestProblemDetailsException(problemDetailsException, serverId)
        };
    }
}

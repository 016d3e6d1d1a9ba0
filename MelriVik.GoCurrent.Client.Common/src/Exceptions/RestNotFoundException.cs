/*
 * Problem-details exception for HTTP 404 responses, created by RestProblemDetailsException.Create
 * so callers can catch it separately.
 */
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Exceptions;

public class RestNotFoundException : RestProblemDetailsException
{
    public RestNotFoundException(ApiException<ProblemDetails> problemDetailsException, Guid serverId)
        : base(problemDetailsException, serverId)
    {
    }
}

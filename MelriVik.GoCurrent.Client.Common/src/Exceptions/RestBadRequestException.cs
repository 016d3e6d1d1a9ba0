/*
 * Problem-details exception for HTTP 400 responses, created by RestProblemDetailsException.Create
 * so callers can catch it separately.
 */
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Exceptions;

public class RestBadRequestException : RestProblemDetailsException
{
    public RestBadRequestException(ApiException<ProblemDetails> problemDetailsException, Guid serverId) : base(problemDetailsException, serverId)
    {
    }
}

/*
 * Wraps a failure from a server call, keeping the server's Guid and, when the second constructor
 * is used, the server instance itself. The wrapped exception's message becomes this exception's
 * message.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Exceptions;

public class ServerInstanceException : GoCurrentException
{
    public Guid ServerId { get; set; }
    public IRestServerInstance? ServerInstance { get; set; }

    public ServerInstanceException(Exception inner, Guid serverId) : base(inner.Message, inner)
    {
        ServerId = serverId;
    }

    public ServerInstanceException(Exception inner, IRestServerInstance serverInstance) : base(inner.Message, inner)
    {
        ServerId = serverInstance.Guid;
        ServerInstance = serverInstance;
    }
}

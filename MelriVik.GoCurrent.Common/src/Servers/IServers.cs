/*
 * Describes a named group of servers, identified by a GUID, that holds a settable list of concrete
 * ServerInstance entries.
 */
using MelriVik.GoCurrent.Common.Servers.Models;

using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Servers
{
    public interface IServers
    {
        string Name { get; set; }
        Guid Guid { get; set; }

        List<ServerInstance> Servers { get; set; }
    }
}

/*
 * Holds the list of server instances, starting empty rather than null.
 */
using MelriVik.GoCurrent.Common.Servers.Models;

namespace MelriVik.GoCurrent.Client.Common.AppData;

public class ServersData
{
	public List<ServerInstance> Servers { get; set; } = new();
}

using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Models;

namespace MelriVik.GoCurrent.Client.Common.Servers;

/// <summary>
/// The servers known to the client, as kept in Servers.json.
/// </summary>
public class ServersDataService
{
	public ServersDataService(JsonData<ServersData> serversData)
	{
		ServersData = serversData;
	}

	public JsonData<ServersData> ServersData { get; }

	/// <summary>
	/// In Servers.json order.
	/// </summary>
	public IEnumerable<ServerInstance> ServerInstancesData => ServersData.Data.Servers;

	/// <summary>
	/// Built from Servers.json on each call, so servers added since are included. For a guid
	/// listed twice the first entry counts.
	/// </summary>
	public IDictionary<Guid, ServerInstance> ServerInstances => ServerInstancesData
		.GroupBy(s => s.Guid)
		.ToDictionary(g => g.Key, g => g.First());

	/// <summary>
	/// Null for an unknown server.
	/// </summary>
	public IServerInstance? GetServerInstance(Guid server)
	{
		return ServerInstancesData.FirstOrDefault(s => s.Guid == server);
	}

	public IServerInstance GetServerInstanceRequired(Guid server, ConnectionBucket connectionBucket)
	{
		return GetServerInstance(server) ?? throw new GoCurrentException($"Server {server} is not known to this client.");
	}
}

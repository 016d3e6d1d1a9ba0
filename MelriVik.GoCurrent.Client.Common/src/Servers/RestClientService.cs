/*
 * Asks a server for the name it reports, over a connection bucket disposed afterwards, and stores
 * that name for the server's guid, then saves, only when it is non-blank and differs from the one
 * already kept.
 */
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;

namespace MelriVik.GoCurrent.Client.Common.Servers;

public static class RestClientService
{
	/// <summary>
	/// Gives the server in Servers.json the name the server reports for itself.
	/// </summary>
	public static void UpdateServerInstance(Guid serverGuid, ServersCache serversCache)
	{
		using (var connectionBucket = serversCache.NewConnectionBucket())
		{
			var serverInfo = serversCache.GetClientRequired<IServerContract>(serverGuid, connectionBucket).GetServerInfo();

			// A case-only difference in the name counts as a change, since == compares ordinally.
			if (string.IsNullOrWhiteSpace(serverInfo?.Name) ||
			    !serversCache.ServersDataService.ServerInstances.TryGetValue(serverGuid, out var serverInstance) ||
			    serverInstance.Name == serverInfo!.Name)
			{
				return;
			}

			serverInstance.Name = serverInfo.Name;
			serversCache.ServersDataService.ServersData.Save();
		}
	}
}

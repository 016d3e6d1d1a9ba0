/*
 * Finds candidate versions of a package by walking servers in priority order and refreshing each
 * server's source list before looking in it. The first reachable server whose list holds the
 * package and yields any version matching the query wins, and LastServer records that server.
 * Servers that fail to update are reported to the online tracker and skipped. A stored connection
 * error is thrown only when no server listed the package.
 */
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.Libraries.Logger;
using System.Linq.Expressions;

namespace MelriVik.GoCurrent.Client.Common.Packages;


public class SourceListAdapterWithUpdating : IPackageAdapter<PackageVersion>
{
	private readonly ServersCache _serversCache;
	private readonly ConnectionBucket _connectionBucket;

	public SourceListAdapterWithUpdating(ServersCache serversCache, ConnectionBucket connectionBucket)
	{
		_serversCache = serversCache;
		_connectionBucket = connectionBucket;
	}

	public IEnumerable<PackageVersion> GetCandidates(Guid[] servers, string packageId, VersionQuery? versionQuery)
	{
		// Thrown on first enumeration, because the method is an iterator.
		if (versionQuery == null)
		{
			throw new ArgumentException("Version query cannot be null (package id: " + packageId + ")");
		}

		// Cleared each time enumeration begins, so a failed search does not report the previous
		// server.
		LastServer = null;

		var foundOnServer = false;
		
		foreach (var server in _serversCache.GetPrioritizedServers(servers))
		{
			if (_serversCache.ContainsServer(server))
			{
				// IsOnline returns a nullable flag. Only servers known to be offline are skipped,
				// and servers with unknown status are tried.
				if (_serversCache.OnlineServers.IsOnline(server) != false)
				{
					try
					{
						_serversCache.UpdateSourceList(_connectionBucket, server);
					}
					catch(Exception ex)
					{
						
						if (_serversCache.ServersDataService.ServerInstances.ContainsKey(server))
						{
							var serverInstance = _serversCache.ServersDataService.GetServerInstanceRequired(server, _connectionBucket);

							Log.Instance.Error($"Error occurred while contacting server (url: {serverInstance.Url ?? serverInstance.Host}, server guid: {server}).");
							Log.Instance.Error("Exception type: " + ex.Message);
							Log.Instance.Error($"Exception type: {ex.GetType()}");
						}

						// The failure is handed to the online tracker before moving on to the next
						// server.
						_serversCache.OnlineServers.HandleException(ex, server, false);
						Log.Instance.Error(ex);
						continue;
					}


					if (_serversCache.GetPackageSource(server).ContainsPackage(packageId))
					{
						foundOnServer = true;

						var found = false;
						// The server's versions of the package are yielded in the query's priority
						// order, looked up by the lower-cased package id.
						foreach (var version in versionQuery
									 .GetByPriority(_serversCache.GetPackageSource(server).GetSourceList().Packages[packageId.ToLower()],
										 version => version.GetVersion()))
						{
							found = true;
							LastServer = server;
							yield return version;
						}

						// Stops at the first server that produced a match. A server that has the
						// package but no matching version lets the search go on.
						if (found)
							yield break;
					}
				}
			}
		}


        // foundOnServer is true even when no version matched. In that case nothing is thrown and
        // the sequence is simply empty.
        var firstConnectionError = _serversCache.GetFirstConnectionError(servers);
        if (firstConnectionError != null && !foundOnServer)
			throw firstConnectionError;
	}

	public Guid? LastServer { get; private set; }

	IEnumerable<IPackageVersion> IPackageAdapter.GetCandidates(Guid[] servers, string packageId, VersionQuery? versionQuery)
	{
		return GetCandidates(servers, packageId, versionQuery);
	}
}

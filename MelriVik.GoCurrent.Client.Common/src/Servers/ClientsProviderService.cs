using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers;

/// <summary>
/// Builds the client of a contract for a server through the first registered factory that
/// supports the server; factories registered later are asked first.
/// </summary>
public class ClientsProviderService : IClientsProviderService
{
	private readonly Dictionary<Type, List<object>> _factories = new Dictionary<Type, List<object>>();
	private readonly object _lock = new object();

	public void RegisterClientFactory<TContract>(IServerContractFactory<TContract> factory)
		where TContract : IServerBaseContract
	{
		lock (_lock)
		{
			if (!_factories.TryGetValue(typeof(TContract), out var factories))
			{
				_factories[typeof(TContract)] = factories = new List<object>();
			}

			factories.Insert(0, factory);
		}
	}

	/// <summary>
	/// Null when no factory supports the server.
	/// </summary>
	public TContract? Get<TContract>(IServerInstance serverInstance, ConnectionBucket connectionBucket)
		where TContract : class, IServerBaseContract
	{
		List<object> factories;
		lock (_lock)
		{
			if (!_factories.TryGetValue(typeof(TContract), out var registered))
			{
				return null;
			}

			factories = registered.ToList();
		}

		foreach (IServerContractFactory<TContract> factory in factories)
		{
			if (factory.IsServerSupported(serverInstance))
			{
				return factory.GetInstance(serverInstance, connectionBucket);
			}
		}

		return null;
	}
}

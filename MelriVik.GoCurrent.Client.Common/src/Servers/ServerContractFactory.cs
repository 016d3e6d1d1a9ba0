/*
 * Wraps two delegates as a contract factory: one decides whether a server is supported, the other
 * builds the client for it. Both calls pass straight through, so their results and exceptions come
 * from the delegates given.
 */
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers;

/// <summary>
/// A contract factory made of two functions: which servers it supports and how it builds the
/// client.
/// </summary>
public class ServerContractFactory<TContract> : IServerContractFactory<TContract>
{
	private readonly Func<IServerInstance, bool> _isServerSupported;
	private readonly Func<IServerInstance, ConnectionBucket, TContract> _getInstance;

	public ServerContractFactory(Func<IServerInstance, bool> isServerSupported, Func<IServerInstance, ConnectionBucket, TContract> getInstance)
	{
		_isServerSupported = isServerSupported;
		_getInstance = getInstance;
	}

	public bool IsServerSupported(IServerInstance serverInstance) => _isServerSupported(serverInstance);

	/// <summary>
	/// The factory keeps no state, so whether each call builds a new client depends only on the
	/// delegate.
	/// </summary>
	public TContract GetInstance(IServerInstance serverInstance, ConnectionBucket connectionBucket) => _getInstance(serverInstance, connectionBucket);
}

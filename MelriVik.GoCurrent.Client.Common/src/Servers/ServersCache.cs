using AutoMapper;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.ClientsNew;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Providers;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerClientService.Clients;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers;

/// <summary>
/// The client's view of its servers: which servers exist and in what order, their cached source
/// lists, their online state, sign-in, and the contract clients to talk to them. A server given
/// by URL is reached over REST, one given by host and port over WCF; the file and local package
/// sources answer for their fixed guids.
/// </summary>
public class ServersCache
{
	private readonly string _clientDirectory;
	private readonly Dictionary<string, string> _headers;
	private readonly LocalPackageSource? _localPackageSource;
	private FilePackageSource? _filePackageSource;
	private readonly Dictionary<Guid, IPackageSource> _packageSources = new Dictionary<Guid, IPackageSource>();
	private readonly IMapper _mapper = new RestMappings().GetMapper();
	private ContractDetailsFactory? _wcfContracts;

	public ServersCache(JsonData<ServersData> serversData, string clientDirectory, Dictionary<string, string> headers, LocalPackageSource? localPackageSource, ServersAuthCacheService serversAuthCacheService)
	{
		ServersDataService = new ServersDataService(serversData);
		_clientDirectory = clientDirectory;
		_headers = headers;
		_localPackageSource = localPackageSource;
		ServersAuthCacheService = serversAuthCacheService;

		var clientsProvider = new ClientsProviderService();
		clientsProvider.RegisterClientFactory<IServerContract>(new ServerContractFactory<IServerContract>(IsWcf, (s, b) => new WcfServerClient(s, b)));
		clientsProvider.RegisterClientFactory<IServerContract>(new ServerContractFactory<IServerContract>(IsRest, (s, b) => new RestServerClient(s, b, _mapper)));
		clientsProvider.RegisterClientFactory<IInstallersContract>(new ServerContractFactory<IInstallersContract>(IsWcf, (s, b) => new WcfInstallersClient(s, b)));
		clientsProvider.RegisterClientFactory<IInstallersContract>(new ServerContractFactory<IInstallersContract>(IsRest, (s, b) => new RestInstallersClient(s, b, _mapper)));
		clientsProvider.RegisterClientFactory<IPackagesContract>(new ServerContractFactory<IPackagesContract>(IsWcf, (s, b) => new WcfPackagesClient(s, b)));
		clientsProvider.RegisterClientFactory<IPackagesContract>(new ServerContractFactory<IPackagesContract>(IsRest, (s, b) => new RestPackagesClient(s, b, _mapper)));
		clientsProvider.RegisterClientFactory<IPackageSourceContract>(new ServerContractFactory<IPackageSourceContract>(IsWcf, (s, b) => new WcfPackageSourceClient(s, b)));
		clientsProvider.RegisterClientFactory<IPackageSourceContract>(new ServerContractFactory<IPackageSourceContract>(IsRest, (s, b) => new RestPackageSourceClient(s, b, _mapper)));
		if (localPackageSource != null)
		{
			clientsProvider.RegisterClientFactory<IPackageSourceContract>(localPackageSource);
		}
		ClientsProviderService = clientsProvider;
	}

	public ServersDataService ServersDataService { get; }

	public ServersAuthCacheService ServersAuthCacheService { get; }

	public OnlineServersService OnlineServers { get; } = new OnlineServersService();

	public IClientsProviderService ClientsProviderService { get; }

	/// <summary>
	/// (Microsoft client id, Microsoft authority endpoint, server name, server guid) → a Microsoft
	/// token; asked when a server needs Microsoft sign-in and no personal token is stored.
	/// </summary>
	public Func<string, string, string, Guid, string>? CredentialProvider { get; set; }

	/// <summary>
	/// Connections made through the bucket live until it is disposed.
	/// </summary>
	public ConnectionBucket NewConnectionBucket()
	{
		return new ConnectionBucket(new List<IConnectionProvider>
		{
			new WcfConnectionProvider(_wcfContracts ??= ContractsRegistration.RegisterContracts(), _headers),
			new RestConnectionProvider(_headers, ServersAuthCacheService)
		});
	}

	/// <summary>
	/// Reads the server's info and signs in: with the given user and personal token; else, when the
	/// server requires sign-in, with a token held from before or else the stored personal token.
	/// Returns false when the server requires sign-in and none of them was at hand.
	/// </summary>
	/// <param name="saveCredentials">Store the given user and token in the personal token repository.</param>
	/// <param name="force">Sign in again even when a token is held.</param>
	public bool InitializeServer(Guid server, ConnectionBucket connectionBucket, string? userName, string? passwordOrToken, bool saveCredentials, bool force)
	{
		var client = GetServerContract(server, connectionBucket);
		var serverInfo = client.GetServerInfo();

		ServersAuthCacheService.AddServer(server, serverInfo?.AuthenticationType ?? new List<MelriVik.GoCurrent.Common.Servers.ServerContract.Models.AuthenticationTypeEnum>());

		if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(passwordOrToken))
		{
			LoginWithPersonalToken(client, server, userName!, passwordOrToken!);

			if (saveCredentials)
			{
				ServersAuthCacheService.PatCredentialsRepository.Add(server, userName!, passwordOrToken!);
			}

			return true;
		}

		if (!ServersAuthCacheService.RequiresAuthentication(server))
		{
			return true;
		}

		if (!force && ServersAuthCacheService.GetToken(server) != null)
		{
			return true;
		}

		var storedToken = ServersAuthCacheService.PatCredentialsRepository.Get(server);
		if (storedToken != null)
		{
			LoginWithPersonalToken(client, server, storedToken.Username, storedToken.Password);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Signs in to the server with a new token: the stored personal token, else a Microsoft sign-in
	/// through CredentialProvider; without one, LoginRequiredException tells what the sign-in needs.
	/// </summary>
	public void UpdateToken(Guid server, ConnectionBucket connectionBucket)
	{
		var client = GetServerContract(server, connectionBucket);

		var storedToken = ServersAuthCacheService.PatCredentialsRepository.Get(server);
		if (storedToken != null)
		{
			LoginWithPersonalToken(client, server, storedToken.Username, storedToken.Password);
			return;
		}

		var serverInstance = ServersDataService.GetServerInstanceRequired(server, connectionBucket);
		var serverName = string.IsNullOrWhiteSpace(serverInstance.Name) ? serverInstance.Url ?? serverInstance.Host : serverInstance.Name;
		var microsoftSettings = client.GetMicrosoftSettings();

		if (CredentialProvider == null)
		{
			throw new LoginRequiredException(microsoftSettings.ClientId, microsoftSettings.AuthorityEndpoint, serverName, server);
		}

		var microsoftToken = CredentialProvider(microsoftSettings.ClientId, microsoftSettings.AuthorityEndpoint, serverName, server);
		var login = client.LoginWithMicrosoft(microsoftToken);

		ServersAuthCacheService.SetToken(server, login.Token, login.TokenExpires);
		client.AddBearerToken(login.Token);
	}

	/// <summary>
	/// The given server, or the first one in Servers.json.
	/// </summary>
	public IServerInstance GetServerOrDefault(Guid? server = null)
	{
		if (server.HasValue)
		{
			return GetServerInstance(server.Value) ?? throw new GoCurrentException($"Server {server} is not known to this client.");
		}

		return ServersDataService.ServerInstancesData.FirstOrDefault() ?? throw new NoServersException("No servers are set up on this client.");
	}

	/// <summary>
	/// The first server, in priority order, whose source list has the package version; null when
	/// none has it.
	/// </summary>
	public Guid? GetServerForPackage(string packageId, SemanticVersion version, IEnumerable<Guid> servers)
	{
		using (var connectionBucket = NewConnectionBucket())
		{
			foreach (var server in GetServersToSearch(servers, false, connectionBucket))
			{
				if (GetPackageSource(server).ContainsPackage(packageId, version))
				{
					return server;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// The source list of the first server, in priority order, that has the package; null when
	/// none has it.
	/// </summary>
	/// <param name="skipUpdate">Search the cached source lists without refreshing them.</param>
	public SourceList? GetSourceListForPackage(string packageId, IEnumerable<Guid>? servers = null, bool skipUpdate = false, ConnectionBucket? connectionBucket = null)
	{
		var ownBucket = connectionBucket == null ? NewConnectionBucket() : null;

		try
		{
			foreach (var server in GetServersToSearch(servers, skipUpdate, connectionBucket ?? ownBucket!))
			{
				var packageSource = GetPackageSource(server);
				if (packageSource.ContainsPackage(packageId))
				{
					return packageSource.GetSourceList();
				}
			}
		}
		finally
		{
			ownBucket?.Dispose();
		}

		return null;
	}

	/// <summary>
	/// The preferred servers first, then all others in priority order.
	/// </summary>
	public IEnumerable<Guid> GetPrioritizedServers(IEnumerable<Guid>? preferredServers)
	{
		return SourceListAdapter.GetPrioritizedServers(preferredServers, GetAllServers());
	}

	/// <summary>
	/// The given servers in Servers.json order; servers not in it keep their order at the end.
	/// </summary>
	public IEnumerable<Guid> OrderServersByPriority(IEnumerable<Guid> servers)
	{
		var order = GetAllServers().ToList();
		return servers
			.Select((server, index) => new { server, index, priority = order.IndexOf(server) })
			.OrderBy(s => s.priority < 0 ? int.MaxValue : s.priority)
			.ThenBy(s => s.index)
			.Select(s => s.server)
			.ToList();
	}

	public T? GetClient<T>(Guid server, ConnectionBucket connectionBucket) where T : class, IServerBaseContract
	{
		var serverInstance = GetServerInstance(server);
		if (serverInstance == null)
		{
			return null;
		}

		var client = ClientsProviderService.Get<T>(serverInstance, connectionBucket);
		if (client != null)
		{
			EnsureSignedIn(serverInstance, connectionBucket);
		}

		return client;
	}

	public T GetClientRequired<T>(Guid server, ConnectionBucket connectionBucket) where T : class, IServerBaseContract
	{
		return GetClient<T>(server, connectionBucket) ??
		       throw new GoCurrentException($"Server {server} is not known to this client or does not support {typeof(T).Name}.");
	}

	/// <summary>
	/// The package file source serves packages imported from folders or zip files.
	/// </summary>
	public void SetFilePackageSource(FilePackageSource filePackageSource)
	{
		_filePackageSource = filePackageSource;
		ClientsProviderService.RegisterClientFactory<IPackageSourceContract>(filePackageSource);
	}

	public bool ContainsServer(Guid server)
	{
		return GetServerInstance(server) != null;
	}

	/// <summary>
	/// Refreshes the server's cached source list; throws when the server cannot be reached.
	/// </summary>
	public void UpdateSourceList(ConnectionBucket connectionBucket, Guid server)
	{
		GetPackageSource(server).UpdateSourceList(GetClientRequired<IPackageSourceContract>(server, connectionBucket));
		OnlineServers.SetServerOnline(server, true);
	}

	public IPackageSource GetPackageSource(Guid server)
	{
		if (_filePackageSource != null && server == ClientConstants.FilePackageSourceGuid)
		{
			return _filePackageSource;
		}

		lock (_packageSources)
		{
			if (!_packageSources.TryGetValue(server, out var packageSource))
			{
				var serverInstance = GetServerInstance(server) ?? throw new GoCurrentException($"Server {server} is not known to this client.");
				_packageSources[server] = packageSource = new PackageSource(serverInstance, _clientDirectory);
			}

			return packageSource;
		}
	}

	/// <summary>
	/// The first error met when these servers were last contacted.
	/// </summary>
	public Exception? GetFirstConnectionError(Guid[] servers)
	{
		return GetPrioritizedServers(servers).Select(OnlineServers.GetError).FirstOrDefault(e => e != null);
	}

	private IServerInstance? GetServerInstance(Guid server)
	{
		if (_filePackageSource != null && server == ClientConstants.FilePackageSourceGuid)
		{
			return _filePackageSource.ServerInstance;
		}

		if (_localPackageSource != null && server == ClientConstants.LocalPackageSourceGuid)
		{
			return _localPackageSource.ServerInstance;
		}

		return ServersDataService.GetServerInstance(server);
	}

	/// <summary>
	/// Servers.json order, then the local and the file package sources.
	/// </summary>
	private IEnumerable<Guid> GetAllServers()
	{
		foreach (var server in ServersDataService.ServerInstancesData)
		{
			yield return server.Guid;
		}

		if (_localPackageSource != null)
		{
			yield return ClientConstants.LocalPackageSourceGuid;
		}

		if (_filePackageSource != null)
		{
			yield return ClientConstants.FilePackageSourceGuid;
		}
	}

	/// <summary>
	/// The known servers not marked offline, in priority order, each with its source list
	/// refreshed unless skipUpdate; a server that cannot be reached is marked offline and skipped.
	/// </summary>
	private IEnumerable<Guid> GetServersToSearch(IEnumerable<Guid>? servers, bool skipUpdate, ConnectionBucket connectionBucket)
	{
		foreach (var server in GetPrioritizedServers(servers).Distinct().ToList())
		{
			if (!ContainsServer(server) || OnlineServers.IsOnline(server) == false)
			{
				continue;
			}

			if (!skipUpdate)
			{
				OnlineServers.Execute((s, bucket) =>
				{
					UpdateSourceList(bucket, s);
					return true;
				}, connectionBucket, server, out bool online);

				if (!online)
				{
					continue;
				}
			}

			yield return server;
		}
	}

	private static bool IsRest(IServerInstance serverInstance) => !string.IsNullOrEmpty(serverInstance.Url);

	private static bool IsWcf(IServerInstance serverInstance) => string.IsNullOrEmpty(serverInstance.Url) && !string.IsNullOrEmpty(serverInstance.Host);

	private IServerContract GetServerContract(Guid server, ConnectionBucket connectionBucket)
	{
		var serverInstance = ServersDataService.GetServerInstanceRequired(server, connectionBucket);
		return ClientsProviderService.Get<IServerContract>(serverInstance, connectionBucket) ??
		       throw new GoCurrentException($"Server {server} has neither a URL nor a host.");
	}

	private void LoginWithPersonalToken(IServerContract client, Guid server, string userName, string token)
	{
		var login = client.LoginWithPersonalToken(userName, token);
		ServersAuthCacheService.SetToken(server, login.Token, login.TokenExpires);
		client.AddBearerToken(login.Token);
	}

	/// <summary>
	/// A server given by URL is signed in to before its first use, and again once its token
	/// expired.
	/// </summary>
	private void EnsureSignedIn(IServerInstance serverInstance, ConnectionBucket connectionBucket)
	{
		if (string.IsNullOrEmpty(serverInstance.Url) || ServersDataService.GetServerInstance(serverInstance.Guid) == null)
		{
			return;
		}

		var server = serverInstance.Guid;
		if (ServersAuthCacheService.ContainsServer(server) &&
		    (!ServersAuthCacheService.RequiresAuthentication(server) || ServersAuthCacheService.GetToken(server) != null))
		{
			return;
		}

		if (!InitializeServer(server, connectionBucket, null, null, false, false))
		{
			UpdateToken(server, connectionBucket);
		}
	}
}

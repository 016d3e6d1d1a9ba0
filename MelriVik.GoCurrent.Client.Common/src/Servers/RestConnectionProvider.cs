using System.Net.Http.Headers;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Client.Common.Servers;

/// <summary>
/// One HttpClient per server URL for the life of a connection bucket. Each carries the client
/// headers and, once the client has signed in to the server, its bearer token.
/// </summary>
public class RestConnectionProvider : IRestConnectionProvider
{
	private readonly Dictionary<string, string> _headers;
	private readonly ServersAuthCacheService? _serversAuthCacheService;
	private readonly Dictionary<string, HttpClient> _clients = new Dictionary<string, HttpClient>();
	private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
	private readonly object _lock = new object();

	/// <param name="headers">Sent with every request.</param>
	/// <param name="serversAuthCacheService">Where the tokens of earlier sign-ins are kept; may be null.</param>
	public RestConnectionProvider(Dictionary<string, string> headers, ServersAuthCacheService? serversAuthCacheService)
	{
		_headers = headers ?? new Dictionary<string, string>();
		_serversAuthCacheService = serversAuthCacheService;
	}

	public bool IsDisposable => true;

	public bool IsServerSupported(IServerInstance serverInstance)
	{
		return !string.IsNullOrEmpty(serverInstance?.Url);
	}

	/// <summary>
	/// The base address always ends with '/', so relative routes ("api/v1/…") stay under a path in
	/// the server URL.
	/// </summary>
	public HttpClient GetHttpClient(IRestServerInstance serverInstance)
	{
		var key = GetKey(serverInstance);

		lock (_lock)
		{
			if (!_clients.TryGetValue(key, out var httpClient))
			{
				httpClient = new HttpClient { BaseAddress = new Uri(serverInstance.Url.TrimEnd('/') + "/") };

				foreach (var header in _headers)
				{
					httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
				}

				if (!_tokens.TryGetValue(key, out var token))
				{
					token = _serversAuthCacheService?.GetToken(serverInstance.Guid);
				}

				if (!string.IsNullOrEmpty(token))
				{
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
				}

				_clients[key] = httpClient;
			}

			return httpClient;
		}
	}

	public void AddToken(IRestServerInstance serverInstance, string token)
	{
		var key = GetKey(serverInstance);

		lock (_lock)
		{
			_tokens[key] = token;

			if (_clients.TryGetValue(key, out var httpClient))
			{
				httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
			}
		}
	}

	public void Dispose()
	{
		lock (_lock)
		{
			foreach (var httpClient in _clients.Values)
			{
				httpClient.Dispose();
			}

			_clients.Clear();
		}
	}

	private static string GetKey(IRestServerInstance serverInstance)
	{
		return serverInstance.Url.TrimEnd('/').ToLowerInvariant();
	}
}

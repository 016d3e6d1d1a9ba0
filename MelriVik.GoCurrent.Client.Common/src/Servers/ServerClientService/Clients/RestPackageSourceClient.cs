using AutoMapper;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.RestClient;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients;

/// <summary>
/// REST twin of WcfPackageSourceClient: source list, file lists and install telemetry of one
/// server given by URL.
/// </summary>
public class RestPackageSourceClient : IPackageSourceContract
{
	private readonly ConnectionBucket _connectionBucket;
	private readonly IMapper _mapper;
	private readonly IRestServerInstance _serverInstance;

	public RestPackageSourceClient(IRestServerInstance serverInstance, ConnectionBucket connectionBucket, IMapper mapper)
	{
		_serverInstance = serverInstance;
		_connectionBucket = connectionBucket;
		_mapper = mapper;
	}

	private HttpClient HttpClient => _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);

	/// <summary>
	/// Null when the server sets no control version for the package.
	/// </summary>
	public string? GetControlVersionQuery(string packageId, Guid clientId)
	{
		var route = $"api/v1/Packages/{Uri.EscapeDataString(Uri.EscapeDataString(packageId))}/control-version?clientId={clientId}";
		using (var response = HttpClient.GetAsync(route).GetAwaiter().GetResult())
		{
			if (response.StatusCode == System.Net.HttpStatusCode.NotFound || response.StatusCode == System.Net.HttpStatusCode.NoContent)
			{
				return null;
			}

			response.EnsureSuccessStatusCode();
			var version = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim().Trim('"');
			return string.IsNullOrWhiteSpace(version) ? null : version;
		}
	}

	/// <summary>
	/// Throws when the server does not have the package version.
	/// </summary>
	public List<PackageFile> GetFileList(string packageId, SemanticVersion version)
	{
		var json = new CustomRestClient(HttpClient).GetPackageVersionFiles(packageId, version.ToNormalizedString()).GetAwaiter().GetResult();
		var files = JsonData<PackageVersionFileDtoPagedResult>.DeserializeFromString(json)?.Data;

		if (files == null || files.Count == 0)
		{
			throw new GoCurrentException(string.Format("Could not download package info for \"{0}\" v{1}, it does not exists on the server.", packageId, version));
		}

		return files.Select(f => _mapper.Map<PackageFile>(f)).ToList();
	}

	/// <summary>
	/// Always MinValue, as from WCF servers.
	/// </summary>
	public DateTimeOffset GetNextUpdateDateTime(Guid clientId, string operation, DateTimeOffset date)
	{
		return DateTimeOffset.MinValue;
	}

	/// <summary>
	/// The timestamp and server guid of the cached list let the server answer with a delta.
	/// </summary>
	public SourceList GetSourceList(DateTime? timestamp, Guid? sourceListServerGuid)
	{
		return new CustomRestClient(HttpClient).GetSourceList(timestamp, sourceListServerGuid).GetAwaiter().GetResult();
	}

	public void SendInstallTelemetry(InstallTelemetry installTelemetry)
	{
		var httpClient = HttpClient;
		new ClientRestClient(httpClient.BaseAddress.ToString(), httpClient)
			.SendInstallTelemetryAsync(_mapper.Map<InstallTelemetryDto>(installTelemetry))
			.GetAwaiter().GetResult();
	}
}

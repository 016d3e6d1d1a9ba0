using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVik.UpdateService.Common.Rest
{
	/// <summary>
	/// Client of the package server's api/v1 endpoints for installers, packages, settings, users
	/// and personal tokens.
	/// </summary>
	public partial class RestClient : RestClientUnsafe
	{
		public RestClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
		{
		}

		public virtual Task<PackageVersionDto> GetPackageVersionAsync(string packageId, string version, CancellationToken cancellationToken = default)
		{
			if (packageId == null)
				throw new ArgumentNullException("packageId");
			if (version == null)
				throw new ArgumentNullException("version");

			return SendAsync<PackageVersionDto>(HttpMethod.Get, "api/v1/Packages/" + Uri.EscapeDataString(packageId) + "/" + Uri.EscapeDataString(version), null, cancellationToken);
		}

		public virtual Task<InstallerDto> GetInstallerAsync(Guid installerId, CancellationToken cancellationToken = default)
		{
			return SendAsync<InstallerDto>(HttpMethod.Get, "api/v1/Installers/" + Uri.EscapeDataString(ConvertToString(installerId, CultureInfo.InvariantCulture)), null, cancellationToken);
		}

		/// <summary>
		/// One page of an installer's packages; perPage 0 asks for all of them on one page.
		/// </summary>
		public virtual Task<InstallerPackageDtoPagedResult> GetInstallerPackagesAsync(Guid installerId, int? page, int? perPage, string search, CancellationToken cancellationToken = default)
		{
			var query = new List<string>();
			if (page != null)
				query.Add("page=" + Uri.EscapeDataString(ConvertToString(page, CultureInfo.InvariantCulture)));
			if (perPage != null)
				query.Add("perPage=" + Uri.EscapeDataString(ConvertToString(perPage, CultureInfo.InvariantCulture)));
			if (search != null)
				query.Add("search=" + Uri.EscapeDataString(search));

			return SendAsync<InstallerPackageDtoPagedResult>(HttpMethod.Get, "api/v1/Installers/" + Uri.EscapeDataString(ConvertToString(installerId, CultureInfo.InvariantCulture)) + "/packages" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), null, cancellationToken);
		}

		public virtual Task<ICollection<InstallInstructionDto>> GetListOfInstallInstructionsAsync(IEnumerable<Guid> ids, bool? includeDeleted, CancellationToken cancellationToken = default)
		{
			var query = (ids ?? Enumerable.Empty<Guid>()).Select(id => "ids=" + Uri.EscapeDataString(ConvertToString(id, CultureInfo.InvariantCulture))).ToList();
			if (includeDeleted != null)
				query.Add("includeDeleted=" + Uri.EscapeDataString(ConvertToString(includeDeleted, CultureInfo.InvariantCulture)));

			return SendAsync<ICollection<InstallInstructionDto>>(HttpMethod.Get, "api/v1/InstallInstructions" + (query.Count > 0 ? "?" + string.Join("&", query) : ""), null, cancellationToken);
		}

		public virtual Task<ServerInfoDto> GetServerInfoAsync(CancellationToken cancellationToken = default)
		{
			return SendAsync<ServerInfoDto>(HttpMethod.Get, "api/v1/Settings/server", null, cancellationToken);
		}

		public virtual Task<MicrosoftSettingsDto> GetMicrosoftSettingsAsync(CancellationToken cancellationToken = default)
		{
			return SendAsync<MicrosoftSettingsDto>(HttpMethod.Get, "api/v1/Settings/microsoft", null, cancellationToken);
		}

		/// <summary>
		/// Creates a personal token for the signed-in user and returns the token text.
		/// </summary>
		public virtual Task<string> NewTokenAsync(PersonalTokenDto body, CancellationToken cancellationToken = default)
		{
			if (body == null)
				throw new ArgumentNullException("body");

			return SendAsync<string>(HttpMethod.Post, "api/v1/PersonalTokens", JsonContent(body, JsonSerializerSettings), cancellationToken);
		}

		public virtual Task<UserDto> GetMeAsync(CancellationToken cancellationToken = default)
		{
			return SendAsync<UserDto>(HttpMethod.Get, "api/v1/Users/me", null, cancellationToken);
		}

		public virtual Task<LoginDto> MicrosoftSignInAsync(TokenDto body, CancellationToken cancellationToken = default)
		{
			if (body == null)
				throw new ArgumentNullException("body");

			return SendAsync<LoginDto>(HttpMethod.Post, "api/v1/Authentication/microsoft", JsonContent(body, JsonSerializerSettings), cancellationToken);
		}

		/// <summary>
		/// Authenticate this user and get an access token
		/// </summary>
		public virtual Task<LoginDto> AuthenticateTokenAsync(string userName, string personalToken, CancellationToken cancellationToken = default)
		{
			var url = "api/v1/PersonalTokens/authenticate?userName=" + Uri.EscapeDataString(userName ?? "") + "&personalToken=" + Uri.EscapeDataString(personalToken ?? "");
			var content = new StringContent(string.Empty, Encoding.UTF8, "application/json");

			return SendAsync<LoginDto>(HttpMethod.Post, url, content, cancellationToken);
		}

		/// <summary>
		/// Uploads a report file as multipart form data and returns the id of the created report.
		/// </summary>
		public virtual Task<Guid> CreateReportFromFileAsync(FileParameter file, CancellationToken cancellationToken = default)
		{
			if (file == null)
				throw new ArgumentNullException("file");

			var content = new MultipartFormDataContent("----------" + Guid.NewGuid().ToString("N"));

			var content_file_ = new StreamContent(file.Data);
			if (!string.IsNullOrEmpty(file.ContentType))
				content_file_.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
			content.Add(content_file_, "file", file.FileName ?? "file");

			return SendAsync<Guid>(HttpMethod.Post, "api/v1/Reports", content, cancellationToken);
		}
	}

	/// <summary>
	/// Client of the endpoints a package client calls about itself.
	/// </summary>
	public partial class ClientRestClient : RestClientUnsafe
	{
		public ClientRestClient(string baseUrl, HttpClient httpClient) : base(baseUrl, httpClient)
		{
		}

		/// <summary>
		/// Tells the server this client is alive; the server answers with its current time.
		/// </summary>
		public virtual Task<DateTimeOffset> PingAsync(CancellationToken cancellationToken = default)
		{
			return SendAsync<DateTimeOffset>(HttpMethod.Get, "api/v1/Clients/ping", null, cancellationToken);
		}

		/// <summary>
		/// Sends the report of one install run; the server answers with the id it recorded it under.
		/// </summary>
		public virtual Task<Guid> SendInstallTelemetryAsync(InstallTelemetryDto body, CancellationToken cancellationToken = default)
		{
			if (body == null)
				throw new ArgumentNullException("body");

			return SendAsync<Guid>(HttpMethod.Post, "api/v1/Telemetry/install", JsonContent(body, JsonSerializerSettings), cancellationToken);
		}
	}
}

/*
 * Wraps an HttpClient whose BaseAddress points at the package server and exposes one method per
 * server endpoint. Every route is built by Combine from that BaseAddress, so it must be set before
 * any call. Most methods return the raw JSON string or deserialize it with JsonData. Where
 * handled, timeouts, connection errors and unsuccessful statuses become GoCurrentException with a
 * readable message. GetFile instead returns the unread response, so the caller can stream it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.RestClient.Models;

namespace MelriVik.GoCurrent.Common.RestClient
{
    public class CustomRestClient
    {
        /// <summary>
        /// Exposed to callers; its BaseAddress and Timeout also appear in the error messages below.
        /// </summary>
        public HttpClient HttpClient { get; }

        public CustomRestClient(HttpClient httpClient)
        {
            HttpClient = httpClient;
        }

        /// <summary>
        /// The request counts as a delta only when both timestamp and serverGuid are given;
        /// otherwise it is a full list. The timestamp uses an invariant format with milliseconds
        /// and offset (K gives Z for UTC) and is then data-escaped, so its colons and any plus sign
        /// survive in the query.
        /// </summary>
        public async Task<SourceList> GetSourceList(DateTime? timestamp = null, Guid? serverGuid = null)
        {
            var parameters = new Dictionary<string, string>();
            if (timestamp != null)
            {
                parameters["timestamp"] = Uri.EscapeDataString(timestamp.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (serverGuid != null)
            {
                parameters["serverGuid"] = serverGuid.ToString();
            }
            // Pairs are joined with &, and ? is prefixed only when at least one parameter is
            // present.
            string query = string.Join("&", parameters.Select(q => q.Key + "=" + q.Value));
            if (query.Length > 0)
            {
                query = "?" + query;
            }
            string route = Combine(HttpClient, "api/SourceList" + query);
            string requestMode = timestamp != null && serverGuid != null ? "delta" : "full";
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                string response = await HttpClient.GetStringAsync(route).ConfigureAwait(false);
                return JsonData<SourceList>.DeserializeFromString(response);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its timeout as TaskCanceledException; the stopwatch started
                // before the request gives the actual wait, which is shown next to the configured
                // timeout.
                throw new GoCurrentException(
                    $"The {requestMode} source-list request to '{HttpClient.BaseAddress}' timed out after {stopwatch.Elapsed:g} " +
                    $"(HTTP client timeout: {HttpClient.Timeout:g}). Authentication completed, but the server did not return the source list in time.",
                    ex);
            }
        }

        /// <summary>
        /// The hash is escaped twice, so a slash becomes %2F and then %252F.
        /// </summary>
        public async Task<HttpResponseMessage> GetFile(string hash, long bytes, CancellationToken cancellationToken)
        {
            var message = new HttpRequestMessage()
            {
                RequestUri = new Uri(Combine(HttpClient, $"api/v1/Files/{Uri.EscapeDataString(Uri.EscapeDataString(hash))}")),
                Method = HttpMethod.Get
            };

            // A positive value asks for the file from that offset to the end, so 1024 sends
            // bytes=1024-; zero or less requests the whole file.
            if (bytes > 0)
            {
                message.Headers.Range = new RangeHeaderValue(bytes, null);
            }
            // ResponseHeadersRead completes once headers arrive and leaves the body unread for
            // streaming; the response is neither status-checked nor disposed here, so the caller
            // handles both.
            return await HttpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> GetPackageVersionFiles(string packageId, string version)
        {
            // The package id is escaped twice like the file hash, but version is inserted as is.
            return await HttpClient.GetStringAsync(Combine(HttpClient,
                $"api/v1/Packages/{Uri.EscapeDataString(Uri.EscapeDataString(packageId))}/{version}/files?perPage=0")).ConfigureAwait(false);
        }

        public async Task<string> GetInstaller(Guid installerGuid)
        {
            // A Guid prints as hex digits and hyphens, so it needs no escaping.
            return await HttpClient.GetStringAsync(Combine(HttpClient, $"api/v1/Installers/{installerGuid}")).ConfigureAwait(false);
        }

        /// <summary>
        /// Trims slashes at the join so exactly one separates base and route, whether or not either
        /// side has one; for example, a base ending in /gc/ and the route /api/v1/x give
        /// .../gc/api/v1/x. A query string passes through unchanged.
        /// </summary>
        private static string Combine(HttpClient httpClient, string relativeUri)
        {
            string baseUri = httpClient.BaseAddress.ToString().TrimEnd(new[] { '/' });
            relativeUri = relativeUri.TrimStart(new[] { '/' });
            return baseUri + "/" + relativeUri;
        }

        public async Task<StorageSettingsDto> GetAzureStorage()
        {
            HttpResponseMessage response = await HttpClient.GetAsync(Combine(HttpClient, "api/v1/files/storage"));
            
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Handle if we talk to an older GoCurrent server which does not support this endpoint yet
                return new StorageSettingsDto() { StorageType = StorageType.FileStorage };
            }

            // Any status other than 404 and 401 is read as a storage-settings body.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new GoCurrentException("Unable to access storage information for the destination server. Please configure the authentication information.");
            }

            string content = await response.Content.ReadAsStringAsync();
            return JsonData<StorageSettingsDto>.DeserializeFromString(content);
        }

        public async Task<ServerInfoDto> GetServerInfo()
        {
            HttpResponseMessage response;
            try
            {
                // Combine strips the leading slash, so the path stays under BaseAddress.
                response = await HttpClient.GetAsync(Combine(HttpClient, "/api/v1/Settings/server"));
            }
            catch (HttpRequestException ex)
            {
                throw new GoCurrentException($"Could not connect to server '{HttpClient.BaseAddress}': {ex.Message}", ex);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new GoCurrentException($"The server at '{HttpClient.BaseAddress}' was not found or is not a GoCurrent server. Please verify the URL.");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new GoCurrentException($"The server at '{HttpClient.BaseAddress}' returned {(int)response.StatusCode} ({response.ReasonPhrase}). Please verify the URL.");
            }

            string content = await response.Content.ReadAsStringAsync();
            return JsonData<ServerInfoDto>.DeserializeFromString(content);
        }

        /// <summary>
        /// Authenticate this user and get an OAuth 2 access token
        /// </summary>
        /// <param name="userName">Username</param>
        /// <param name="personalToken">personalToken</param>
        /// <returns>A Task whose value is a LoginDto</returns>
        public async Task<LoginDto> AuthenticateTokenAsync(string userName, string personalToken)
        {
            // Both credentials travel in the query string, each escaped, so & or = inside a token
            // cannot split the parameters.
            string url = "/api/v1/PersonalTokens/authenticate?";
            url += $"{Uri.EscapeDataString("userName")}={Uri.EscapeDataString(userName)}&";
            url += $"{Uri.EscapeDataString("personalToken")}={Uri.EscapeDataString(personalToken)}";

            // The POST body is empty but declared as UTF-8 JSON.
            var requestContent = new StringContent(string.Empty,
                                                System.Text.Encoding.UTF8,
                                                "application/json");

            HttpResponseMessage response = await HttpClient.PostAsync(Combine(HttpClient, url), requestContent);

            // The body is not read on failure; only the status code and reason phrase reach the
            // message.
            if (!response.IsSuccessStatusCode)
            {
                throw new GoCurrentException(
                    $"Authentication failed with status {(int)response.StatusCode} ({response.ReasonPhrase}). " +
                    "Please verify the server URL and credentials.");
            }

            string loginResult = await response.Content.ReadAsStringAsync();
            return JsonData<LoginDto>.DeserializeFromString(loginResult);
        }
    }
}

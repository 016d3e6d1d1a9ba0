/*
 * Downloads a file identified by its hash from a server, choosing per server between Azure Blob
 * storage and the server's own REST endpoint. GetFile builds a REST client and asks
 * GetStorageSettings for cached or fresh settings. It takes the blob path when settings exist and
 * the server path otherwise. Small blobs come back as a stream, while large ones are handed off to
 * a Data Movement transfer that reports progress into CurrentDownload. ShouldRedownload and the
 * blob path share _storageSettings and _attemptedReAuthentication, so an authentication failure
 * allows one renewal per server until a small blob download succeeds again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.DataMovement;
using Microsoft.Azure.Storage.RetryPolicies;
using Microsoft.Azure.Storage.Shared.Protocol;
using Azure.Core;
using Azure;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.RestClient;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;

namespace MelriVik.GoCurrent.Common.Downloader
{
    #region using directives

    #endregion

    public class RestFileDownloader : FileDownloaderAbstract
    {
        #region Static / Constants

        /// <summary>
        /// Blob metadata key read to fill CompressedHash; a blob without it yields a null
        /// CompressedHash.
        /// </summary>
        private const string CompressedHashMetadata = "CompressedHash";

        #endregion

        #region Fields

        private readonly IRestConnectionProvider _connectionProvider;
        /// <summary>
        /// Per-server cache of storage settings; a null value records that the server has no blob
        /// storage, so the storage endpoint is not asked again.
        /// </summary>
        private readonly Dictionary<Guid, RestFileDownloaderAzureSettings> _storageSettings = new Dictionary<Guid, RestFileDownloaderAzureSettings>();
        /// <summary>
        /// Servers that already got one re-authentication; ShouldRedownload adds entries and a
        /// successful small blob download removes them.
        /// </summary>
        private readonly List<Guid> _attemptedReAuthentication = new List<Guid>();

        #endregion

        #region Initialization

        public RestFileDownloader(IRestConnectionProvider connectionProvider, IFileStorage fileStorage) : base(fileStorage)
        {
            _connectionProvider = connectionProvider;
        }

        #endregion
        
        #region Public methods
        
        public override bool IsServerSupported(IServerInstance serverInstance)
        {
            return _connectionProvider.IsServerSupported(serverInstance);
        }

        #endregion
        #region Private methods

        protected override async Task<FileDownloaderStream> GetFile(string hash, long compressedSize, CurrentDownload currentDownload,
            IServerInstance serverInstance, long alreadyDownloadedSize, CancellationToken cancellationToken)
        {
            var httpClient = _connectionProvider.GetHttpClient(serverInstance);
            var restClient = new CustomRestClient(httpClient);

            // Null settings mean the server reported a non-blob storage type or lacks the storage
            // endpoint, so the file is fetched from the server directly.
            var storageSettings = await GetStorageSettings(restClient, serverInstance.Guid);
            if(storageSettings != null)
                return await GetFileFromAzureStorage(hash, compressedSize, currentDownload, storageSettings, alreadyDownloadedSize, restClient, serverInstance.Guid, cancellationToken);
            else
                return await GetFileFromServer(restClient, hash, alreadyDownloadedSize, serverInstance, cancellationToken);
        }
      
        private async Task<FileDownloaderStream> GetFileFromAzureStorage(string hash, long compressedSize, CurrentDownload currentDownload, RestFileDownloaderAzureSettings azureStorageSettings,
            long fromBytes, CustomRestClient restClient, Guid serverId, CancellationToken cancellationToken)
        {
            // Expired settings are fetched again with renew set, which bypasses and replaces the
            // cached entry.
            if (azureStorageSettings.ExpiryDate < DateTimeOffset.UtcNow)
                azureStorageSettings = await GetStorageSettings(restClient, serverId, true);
            // The blob name is the hex form of the base64 hash plus ".zip".
            var blobNameFromHash = HashHelpers.GetHexFilenameFromBase64(hash) + ".zip";
           
           
            // Below 1 MiB (1,048,576 bytes) the blob is read with one ranged request; larger blobs
            // use a Data Movement transfer that always starts from byte 0.
            if (compressedSize < (1024 * 1024))
            {
                var blobContainerClient = azureStorageSettings.GetBlobContainerClient();
                var smallClient = blobContainerClient.GetBlobClient(blobNameFromHash);
                // A range with only an offset asks from fromBytes to the end, e.g. fromBytes 500
                // of a 2000-byte blob requests bytes 500 to 1999.
                var response = await smallClient.DownloadAsync(new Azure.HttpRange(fromBytes), cancellationToken: cancellationToken);
                var isPartial = string.Compare(response.Value.Details.AcceptRanges, "bytes", StringComparison.OrdinalIgnoreCase) == 0; /* In any other case, response is 200 OK, AcceptRanges not returned by Azure Blob service */

                // Success clears the server's mark, so a later authentication failure may again
                // trigger one settings renewal.
                if (_attemptedReAuthentication.Contains(serverId))
                    _attemptedReAuthentication.Remove(serverId);

                // FileSize is the offset the returned content starts at: fromBytes for a range
                // reply, 0 when the whole blob came back.
                return new FileDownloaderStream
                {
                    FileSize = isPartial ? fromBytes : 0,
                    Stream = response.Value.Content,
                    Hash = hash,
                    CompressedHash = response.Value.Details.Metadata.ContainsKey(CompressedHashMetadata) ? response.Value.Details.Metadata[CompressedHashMetadata] : null
                };
            }
            else
            {
                var cloudBlobContainer = azureStorageSettings.GetCloudBlobContainerClient();
                var bigClient = cloudBlobContainer.GetBlockBlobReference(blobNameFromHash);

                // Loads blob attributes so Metadata holds the compressed hash before any content
                // is transferred.
                await bigClient.FetchAttributesAsync(cancellationToken);

                // Set on the blob's service client: 10-minute server timeout per request, 2-hour
                // overall cap, and up to 5 exponential retries based on 10 seconds.
                bigClient.ServiceClient.DefaultRequestOptions = new BlobRequestOptions
                {
                    ServerTimeout = TimeSpan.FromMinutes(10),
                    MaximumExecutionTime = TimeSpan.FromHours(2),
                    RetryPolicy = new ExponentialRetry(TimeSpan.FromSeconds(10), maxAttempts: 5)
                };
                
                var downloadOptions = new DownloadOptions
                {
                    DisableContentMD5Validation = true
                };
                SingleTransferContext transferContext = new SingleTransferContext
                {
                    ProgressHandler = new Progress<TransferStatus>(status =>
                    {
                        // BytesTransferred is a running total, so it overwrites
                        // currentDownload.Size rather than adding to it.
                        currentDownload.Size = status.BytesTransferred;
                    })
                };
                // No Stream is returned; the transfer starts only when the caller invokes
                // CopyToAsync. FileSize is 0 because the whole blob is written from the start.
                return new FileDownloaderStream
                {
                    FileSize = 0,
                    CopyToAsync = async (stream) =>
                    {
                        await TransferManager.DownloadAsync(bigClient, stream, downloadOptions, transferContext,
                          cancellationToken).ConfigureAwait(false);
                    },
                    Hash = hash,
                    CompressedHash = bigClient.Metadata.ContainsKey(CompressedHashMetadata) ? bigClient.Metadata[CompressedHashMetadata] : null
                };
            }
        }

        /// <summary>
        /// Retries timeouts and 5xx replies up to 3 times, restarts from byte 0 on 416, and
        /// requires a compressed-hash header in the reply.
        /// </summary>
        private static async Task<FileDownloaderStream> GetFileFromServer(CustomRestClient restClient, string hash,
            long fromBytes, IServerInstance serverInstance, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            int attempt = 0;
            while (true)
            {
                bool retry = false;

                try
                {
                    response = await restClient.GetFile(hash, fromBytes, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < 3 && !cancellationToken.IsCancellationRequested &&
                                           IsTransientException(ex))
                {
                    // Only timeouts count, and only while attempts remain and the token is not
                    // cancelled; any other exception propagates.
                    retry = true;
                }
                
                if (retry)
                {
                    // The delay is 2^(attempt+1) seconds: attempt 0 waits 2 s, attempt 1 waits 4
                    // s, attempt 2 waits 8 s.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt + 1)), cancellationToken)
                        .ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                int statusCode = (int)response.StatusCode;
                // A 5xx on the fourth try skips this branch and reaches the status check below,
                // which throws GoCurrentException.
                if (statusCode >= 500 && attempt < 3)
                {
                    // The failed reply is disposed before retrying so its connection is released.
                    response.Dispose();
                    await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt + 1)), cancellationToken)
                        .ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                var isPartial = string.Compare(response.Headers.AcceptRanges.FirstOrDefault(), "bytes",
                                    StringComparison.OrdinalIgnoreCase) == 0; /* In any other case, response is 200 OK, with missing Content-Range header */

                // 416 means fromBytes is past the end of the file, so the whole file is requested
                // again and FileSize becomes 0.
                if (statusCode == 416)
                {
                    response.Dispose();
                    response = await restClient.GetFile(hash, 0, cancellationToken).ConfigureAwait(false);
                    isPartial = false;
                }

                else if (statusCode >= 300 || statusCode < 200)
                    throw new GoCurrentException(
                        $"Something went wrong ({(int)response.StatusCode} {response.StatusCode}) while downloading \"{hash}\" from \"{serverInstance.Url}\".");

                // The compressed hash comes from a custom header whose name GetUsHeaderKey builds;
                // a missing or empty value throws.
                var compressedHeaderName = CommunicationHeaderConstants.GetUsHeaderKey("compressedHash");
                string compressedHash = null;
                if (response.Headers.Contains(compressedHeaderName))
                {
                    compressedHash = response.Headers.GetValues(compressedHeaderName).FirstOrDefault();
                }

                if (string.IsNullOrEmpty(compressedHash))
                    throw new GoCurrentException("No compressed hash.");

                return new FileDownloaderStream
                {
                    FileSize = isPartial ? fromBytes : 0,
                    Stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false),
                    CompressedHash = compressedHash,
                    Hash = hash
                };
            }
        }

        /// <summary>
        /// Counts as a timeout either a TimeoutException itself or a TaskCanceledException wrapping
        /// one.
        /// </summary>
        private static bool IsTransientException(Exception ex) => (ex as TaskCanceledException)?.InnerException is TimeoutException || ex is TimeoutException;

        /// <summary>
        /// Returns the cached entry unless renew is set. Otherwise it asks the server and caches
        /// settings only for the AzureBlob storage type, and null for any other type. Errors other
        /// than HttpRequestException propagate without caching anything.
        /// </summary>
        private async Task<RestFileDownloaderAzureSettings> GetStorageSettings(CustomRestClient restClient, Guid serverId, bool renew = false)
        {
            try
            {
                if (!renew && _storageSettings.ContainsKey(serverId))
                    return _storageSettings[serverId];

                var storageSettings = await restClient.GetAzureStorage();

                if (storageSettings.StorageType == StorageType.AzureBlob)
                {
                    var settings = new RestFileDownloaderAzureSettings
                    {
                        ExpiryDate = storageSettings.Expires,
                        Url = storageSettings.AzureStorageConnectionUri
                    };
                    _storageSettings[serverId] = settings;
                }
                else
                    _storageSettings[serverId] = null;
            }
            catch (HttpRequestException) /* Fallback for old updateservice that doesn't have new endpoint */
            {
                _storageSettings[serverId] = null;
            }

            return _storageSettings[serverId];
        }


        /// <summary>
        /// For AuthenticationFailed, the first failure per server marks the server, drops its
        /// cached settings and asks for a re-authentication redownload; a repeat returns null.
        /// InvalidRange maps to its own redownload type, and every other error returns null.
        /// </summary>
        protected override RedownloadTypes? ShouldRedownload(Exception e, IServerInstance serverInstance)
        {
            if (e is RequestFailedException azureStorageException && azureStorageException.ErrorCode == "AuthenticationFailed")
            {
                if (_attemptedReAuthentication.Contains(serverInstance.Guid)) /* We have already re-authenticate? */
                {
                    return null; /* Fail action */
                }

                _attemptedReAuthentication.Add(serverInstance.Guid);
                // Dropping the cache makes the next GetFile call ask the server for fresh storage
                // settings.
                if (_storageSettings.ContainsKey(serverInstance.Guid))
                    _storageSettings.Remove(serverInstance.Guid);
                return RedownloadTypes.AzureStorageReAuthentication;
            }
            else if (e is RequestFailedException azureStorageInvalidRangeException && azureStorageInvalidRangeException.ErrorCode == "InvalidRange")
            {
                return RedownloadTypes.InvalidRange;
            }
            
            return null;
        }
        #endregion
    }
}

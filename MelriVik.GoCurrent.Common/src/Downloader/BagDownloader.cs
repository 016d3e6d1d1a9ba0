/*
 * Sorts one batch of download requests into queued work. A request whose hash is already in file
 * storage goes straight to extraction; otherwise it is downloaded on the shared download queue and
 * extracted afterwards. Start walks the requests on a background task, filling one list of
 * download tasks and one of extraction tasks. WhenProcessed, WhenDownloaded and WhenExtracted then
 * await those stages in that order. The queues, the storage and the hash-to-task dictionary are
 * shared with other bags, so a hash already queued by any bag is awaited rather than fetched
 * again. Each instance can be started only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class BagDownloader
    {
        public string Label { get; set; }
        /// <summary>
        /// These grow as requests are queued in Download, so they count only requests that were
        /// neither in storage nor already queued for download.
        /// </summary>
        public int DownloadFilesCount { get; set; }
        public long TotalDownloadSize { get; set; }

        /// <summary>
        /// These are public fields rather than properties so that download jobs can update them
        /// with Interlocked. They lag the totals above until each download finishes.
        /// </summary>
        public int DownloadedFilesCount = 0;
        public long TotalDownloadedSize = 0;

        private readonly TaskQueue _downloadQueue;
        private readonly TaskQueue _extractQueue;
        private readonly IFileStorage _fileStorage;
        private readonly List<IFileDownloader> _fileDownloaders;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// This list is filled only on the processing task started by Start, so WhenDownloaded must
        /// wait for that task before it awaits the list.
        /// </summary>
        private readonly List<Task<DownloadRequest>> _downloadQueueList = new List<Task<DownloadRequest>>();
        /// <summary>
        /// This is concurrent because extraction tasks are also added from finished download jobs
        /// on other threads, not only during processing.
        /// </summary>
        private readonly ConcurrentBag<Task<DownloadRequest>> _extractQueueList = new ConcurrentBag<Task<DownloadRequest>>();
        private readonly ConcurrentBag<DownloadRequest> _downloadedRequests = new ConcurrentBag<DownloadRequest>();
        /// <summary>
        /// Keyed by file hash and shared across bags, it holds the task of the first download
        /// queued for each hash.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<DownloadRequest>> _downloadTasks;
        private Task _processedTask;
        private Task _downloadedTask;
        private bool _started;

        public BagDownloader(TaskQueue downloadQueue, TaskQueue extractQueue, IFileStorage fileStorage,
            List<IFileDownloader> fileDownloaders, CancellationToken cancellationToken, ConcurrentDictionary<string, Task<DownloadRequest>> downloadTasks) {
            _downloadQueue = downloadQueue;
            _extractQueue = extractQueue;
            _fileStorage = fileStorage;
            _cancellationToken = cancellationToken;
            _fileDownloaders = fileDownloaders;
            _downloadTasks = downloadTasks;
        }

        /// <summary>
        /// Returns the processing task. That task ends once every request has been sorted into a
        /// download or extraction task, not when the work itself finishes. A cancelled token throws
        /// before the bag is marked as started.
        /// </summary>
        public Task Start(IEnumerable<DownloadRequest> downloadRequests, string label = "", Action<BagDownloader> onStart = null,
            Action<BagDownloader> onEnded = null) {
            _cancellationToken.ThrowIfCancellationRequested();
            if (_started) {
                throw new InvalidProgramException("You can only use each bag once.");
            }
            // This is set before the background task starts, so a second call throws even while
            // the first is still running.
            _started = true;
            Label = label;
            _processedTask = Task.Run(() => {
                // Start
                if (onStart != null) {
                    // The start and end callbacks are queued on the download queue as placeholder
                    // jobs that return an empty request. They are added before and after this
                    // bag's downloads.
                    _downloadQueueList.Add(AddStarted(onStart));
                }
                // Parse download requests
                foreach (var request in downloadRequests) {
                    // Cancellation is checked for each request, so it can stop the walk partway
                    // through and end the processing task as cancelled.
                    _cancellationToken.ThrowIfCancellationRequested();
                    Process(request);
                }
                // End
                if (onEnded != null) {
                    _downloadQueueList.Add(AddEnded(onEnded));
                }
            }, _cancellationToken);
            return _processedTask;
        }

        private void Process(DownloadRequest request) {
            // A cached hash skips downloading entirely, and it is extracted only if the request
            // has a destination.
            if (_fileStorage.ExistsInStorage(request.Hash)) {
                ProcessExtract(request);
                return;
            }
            ProcessDownload(request);
        }
        
        private void ProcessDownload(DownloadRequest request) {
            // Check if the file is already being downloaded
            if (_downloadTasks.ContainsKey(request.Hash)) {
                // The hash is already queued, by this bag or another: wait for that download, then
                // extract to this request's own destination. The wrapper goes into the download
                // list so that WhenDownloaded also waits on it.
                _downloadQueueList.Add(ExtractAfterDownload(_downloadTasks[request.Hash], request));
                return;
            }

            var downloadTask = Download(request);
            // Storing the task lets later requests for the same hash, from any bag sharing the
            // dictionary, chain onto it.
            _downloadTasks[request.Hash] = downloadTask;
            _downloadQueueList.Add(downloadTask);
        }

        private void ProcessExtract(DownloadRequest request) {
            if (ShouldExtract(request)) {
                _extractQueueList.Add(Extract(request));
            }
        }

        private static bool ShouldExtract(DownloadRequest request) {
            // A null, empty or whitespace destination means the file is only kept in storage. For
            // example, a request with Destination "  " is never extracted.
            return !string.IsNullOrWhiteSpace(request.Destination);
        }

        /// <summary>
        /// The callback receives this bag. The empty request only gives the job the same result
        /// type as real downloads.
        /// </summary>
        private Task<DownloadRequest> AddStarted(Action<BagDownloader> onStarted) {
            if (onStarted == null) {
                return null;
            }
            return _downloadQueue.Enqueue(token => Task.Run(() => {
                onStarted(this);
                return new DownloadRequest();
            }, token), _cancellationToken);
        }

        private Task<DownloadRequest> AddEnded(Action<BagDownloader> onEnded) {
            if (onEnded == null) {
                return null;
            }
            return _downloadQueue.Enqueue(token => Task.Run(() => {
                onEnded(this);
                return new DownloadRequest();
            }, token), _cancellationToken);
        }

        /// <summary>
        /// The await rethrows the shared download's failure, so this request's extraction is
        /// skipped and the error surfaces through this task as well.
        /// </summary>
        private async Task<DownloadRequest> ExtractAfterDownload(Task<DownloadRequest> downloadTask, DownloadRequest request) {
            await downloadTask.ConfigureAwait(false);
            ProcessExtract(request);
            return request;
        }

        /// <summary>
        /// Counts the request toward this bag's totals at queue time, then queues a job that
        /// downloads through the first supporting downloader. Only after a successful download does
        /// the job queue extraction, add the compressed size to the downloaded totals and record
        /// the request.
        /// </summary>
        private Task<DownloadRequest> Download(DownloadRequest request) {
            DownloadFilesCount++;
            TotalDownloadSize += request.CompressedSize;
            return _downloadQueue.Enqueue(token => Task.Run(async () => {
                try {
                    await GetSupportedDownloader(request.ServerInstance).Download(_cancellationToken, request, this)
                        .ConfigureAwait(false);
                } catch (System.IO.IOException ex) when (ex.HResult == unchecked((int)0x80070020)) { // Sharing violation (file locked by another process)
                    Log.Instance.Error(ex, "Failed to download file \"" + request.Hash + "\" from server \"" + request.ServerInstance.Guid + "\" because the file is currently being downloaded by another process.: " + ex.Message);
                    throw new GoCurrentException("The file is currently being downloaded by another process. Please try again shortly.", ex);
                } catch (Exception ex) {
                    // Every other failure is wrapped with the hash and server id, and the counters
                    // and the downloaded list are left untouched.
                    throw new GoCurrentException("Failed to download file \"" + request.Hash + "\" from server \"" + request.ServerInstance.Guid + "\": " + ex.Message, ex);
                }
                // Extraction is queued from inside the download job, which is why the extraction
                // list must be concurrent.
                ProcessExtract(request);
                // Interlocked is used because this bag's download jobs may finish on different
                // threads.
                Interlocked.Increment(ref DownloadedFilesCount);
                Interlocked.Add(ref TotalDownloadedSize, request.CompressedSize);
                _downloadedRequests.Add(request);
                return request;
            }, _cancellationToken), _cancellationToken);
        }

        private Task<DownloadRequest> Extract(DownloadRequest request) {
            return _extractQueue.Enqueue(token => Task.Run(async () => {
                try {
                    // If extraction throws and the hash is also missing from storage, the file is
                    // downloaded again and re-extracted. A failure while the file is still present
                    // propagates unchanged. The filter runs before the stack unwinds, so
                    // ExistsInStorage sees the state right after the failure.
                    _fileStorage.Extract(request);
                } catch (Exception) when (!_fileStorage.ExistsInStorage(request.Hash)) {
                    Log.Instance.Warning("Cached file for hash \"" + request.Hash + "\" (package \"" + Label + "\") was removed from storage (possibly by antivirus). Re-downloading...");
                    await RedownloadAndExtract(request).ConfigureAwait(false);
                }
                return request;
            }, token), _cancellationToken);
        }

        private async Task RedownloadAndExtract(DownloadRequest request) {
            try {
                // This uses the same downloader choice as Download but does not touch the counters
                // or the downloaded list.
                await GetSupportedDownloader(request.ServerInstance).Download(_cancellationToken, request, this).ConfigureAwait(false);
            } catch (Exception ex) {
                throw new GoCurrentException("Package \"" + Label + "\": cached file \"" + _fileStorage.GetFileStoragePath(request.Hash) + "\" was removed and re-download from server \"" + request.ServerInstance.Guid + "\" failed: " + ex.Message, ex);
            }
            // Failures here are not caught again, so a second extraction failure faults the
            // extraction task.
            _fileStorage.Extract(request);
        }

        private IFileDownloader GetSupportedDownloader(IServerInstance serverInstance) {
            // The first downloader in list order that supports the server wins.
            foreach (var fileDownloader in _fileDownloaders) {
                if (fileDownloader.IsServerSupported(serverInstance)) {
                    return fileDownloader;
                }
            }
            throw new InvalidOperationException("No file downloader supports server \"" + serverInstance.Guid + "\".");
        }

        /// <summary>
        /// Waits until all requests are added to the download queue.
        /// </summary>
        /// <returns></returns>
        public async Task WhenProcessed() {
            // Only Start sets _started, so calling this before Start throws.
            if (!_started) {
                throw new InvalidProgramException();
            }
            await _processedTask.ConfigureAwait(false);
        }


        /// <summary>
        /// Waits until all requests are downloaded.
        /// </summary>
        /// <returns></returns>
        public async Task WhenDownloaded() {
            if (_downloadedTask == null) { // need to await in case we call it after it's already been awaited once
                // The task is created once and reused. Awaiting processing first ensures the
                // download list is complete before Task.WhenAll copies it.
                _downloadedTask = Task.Run(async () => {
                    await _processedTask.ConfigureAwait(false);
                    await Task.WhenAll(_downloadQueueList).ConfigureAwait(false);
                }, _cancellationToken);
            }
            await _downloadedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Waits until all packages are downloaded and extracted.
        /// </summary>
        /// <returns></returns>
        public async Task WhenExtracted() {
            // Downloads are awaited first because the extraction tasks for downloaded files are
            // only added when their download job ends.
            await WhenDownloaded().ConfigureAwait(false);
            await Task.WhenAll(_extractQueueList).ConfigureAwait(false);
        }

        public long GetTotalDownloadedSize() {
            // Adds the bytes of finished downloads to the sum each downloader's GetSize returns
            // for this bag. For example, 30,000,000 finished plus 5,000,000 reported gives
            // 35,000,000.
            return TotalDownloadedSize + _fileDownloaders.Select(d => d.GetSize(this)).Sum();
        }

        public IEnumerable<DownloadRequest> GetDownloadedRequests() {
            // Returns the live concurrent bag, in no set order. It holds only requests that were
            // actually downloaded, not files already in storage.
            return _downloadedRequests;
        }
    }
}

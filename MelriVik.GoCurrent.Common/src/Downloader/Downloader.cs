/*
 * Runs several bags of download requests over one shared download queue, extraction queue and
 * hash-to-task map, so files shared between bags are fetched only once. Add creates a
 * BagDownloader and starts it through the bag process queue. Each bag's stage tasks are collected
 * only when that queue job runs, which is why the aggregate waits await processing first. Totals
 * are summed over every bag added since the last Clear. The start and end callbacks passed to each
 * bag decide which bag is reported as ActiveBag.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class Downloader
    {
        private readonly IFileStorage _fileStorage;
        private readonly List<IFileDownloader> _fileDownloaders;

        private readonly TaskQueue _downloadQueue = new TaskQueue(1);
        private readonly TaskQueue _extractQueue = new TaskQueue(1);
        private readonly TaskQueue _bagProcessQueue = new TaskQueue(1);

        private readonly List<Task> _bagsProcessed = new List<Task>();
        private ConcurrentBag<Task> _bagsDownloaded = new ConcurrentBag<Task>();
        private ConcurrentBag<Task> _bagsExtracted = new ConcurrentBag<Task>();

        /// <summary>
        /// This map is passed to every bag, so a hash queued by one bag is awaited rather than
        /// fetched again by the others.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<DownloadRequest>> _downloadTasks = new ConcurrentDictionary<string, Task<DownloadRequest>>();

        /// <summary>
        /// Holds bags that started while the active bag was still downloading; they wait here to
        /// become ActiveBag.
        /// </summary>
        private readonly ConcurrentQueue<BagDownloader> _activeBagDownloaders = new ConcurrentQueue<BagDownloader>();
        public BagDownloader ActiveBag { get; set; }
        private readonly object _activeBagLock = new object();

        private readonly List<BagDownloader> _bags = new List<BagDownloader>();

        public Downloader(IFileStorage fileStorage, List<IFileDownloader> fileDownloaders, CancellationToken cancellationToken) {
            _fileStorage = fileStorage;
            _fileDownloaders = fileDownloaders;
            _cancellationToken = cancellationToken;
        }

        public CancellationToken CancellationToken => _cancellationToken;
        private readonly CancellationToken _cancellationToken;

        public BagDownloaderTasks Add(IEnumerable<DownloadRequest> downloadRequests, string label = "") {
            var bagDownloader = new BagDownloader(_downloadQueue, _extractQueue, _fileStorage, _fileDownloaders, _cancellationToken, _downloadTasks);
            var tasks = new BagDownloaderTasks();
            // The bag is registered right away so that the totals include it before it is
            // processed.
            _bags.Add(bagDownloader);

            var bagProcessedTask = _bagProcessQueue.Enqueue(async token => {
                await bagDownloader.Start(downloadRequests, label, OnBagDownloadStarted, OnBagDownloadEnded)
                    .ConfigureAwait(false);
                // These stay null until the queue job runs, so callers should await WhenProcessed
                // before using them.
                tasks.WhenDownloaded = bagDownloader.WhenDownloaded();
                tasks.WhenExtracted = bagDownloader.WhenExtracted();
                // Appended from the queue task, so the waits await the processed bags first.
                _bagsDownloaded.Add(bagDownloader.WhenDownloaded());
                _bagsExtracted.Add(bagDownloader.WhenExtracted());
            }, _cancellationToken);
            _bagsProcessed.Add(bagProcessedTask);
            tasks.WhenProcessed = bagProcessedTask;
            return tasks;
        }

        /// <summary>
        /// Waits until all bags are processed.
        /// </summary>
        /// <returns></returns>
        public Task WhenProcessed() {
            // Task.WhenAll copies the list at call time, so bags added after this call are not
            // awaited.
            return Task.WhenAll(_bagsProcessed);
        }

        /// <summary>
        /// Waits until all packages are downloaded.
        /// </summary>
        /// <returns></returns>
        public async Task WhenDownloaded() {
            // Each bag's download task is added only once that bag is processed.
            await Task.WhenAll(_bagsProcessed).ConfigureAwait(false);
            await Task.WhenAll(_bagsDownloaded).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits until bags are processed and extracted.
        /// </summary>
        /// <returns></returns>
        public async Task WhenDone() {
            // The order matches WhenDownloaded: each bag's extraction task exists only after that
            // bag's queue job has run.
            await Task.WhenAll(_bagsProcessed).ConfigureAwait(false);
            await Task.WhenAll(_bagsExtracted).ConfigureAwait(false);
        }

        public void Clear() {
            // Only the bags and their tasks are forgotten. The shared queues and hash-to-task map
            // are kept, so hashes queued earlier are still found by later bags.
            _bags.Clear();
            _bagsProcessed.Clear();
            _bagsDownloaded = new ConcurrentBag<Task>();
            _bagsExtracted = new ConcurrentBag<Task>();
            ActiveBag = null;
        }

        public int GetTotalDownloadFiles() {
            var totalDownloadFiles = 0;
            for (var i = 0; i < _bags.Count; i++) {
                totalDownloadFiles += _bags[i].DownloadFilesCount;
            }
            return totalDownloadFiles;
        }

        public int GetTotalDownloadedFiles() {
            var totalDownloadedFiles = 0;
            for (var i = 0; i < _bags.Count; i++) {
                totalDownloadedFiles += _bags[i].DownloadedFilesCount;
            }
            return totalDownloadedFiles;
        }

        public long GetTotalDownloadSize() {
            long totalDownloadSize = 0;
            for (var i = 0; i < _bags.Count; i++) {
                totalDownloadSize += _bags[i].TotalDownloadSize;
            }
            return totalDownloadSize;
        }

        public long GetTotalDownloadedSize() {
            long totalDownloadedSize = 0;
            for (var i = 0; i < _bags.Count; i++) {
                totalDownloadedSize += _bags[i].TotalDownloadedSize;
            }
            for (var i = 0; i < _fileDownloaders.Count; i++) {
                // Adds whatever each downloader's parameterless GetSize reports to the finished
                // bytes of all bags.
                totalDownloadedSize += _fileDownloaders[i].GetSize();
            }
            return totalDownloadedSize;
        }

        public IEnumerable<DownloadRequest> GetAllDownloadedRequests() {
            var allDownloadedRequests = new List<DownloadRequest>();
            for (var i = 0; i < _bags.Count; i++) {
                // The results are copied into a new list, so the returned list does not change as
                // more downloads finish.
                allDownloadedRequests.AddRange(_bags[i].GetDownloadedRequests());
            }
            return allDownloadedRequests;
        }

        private void OnBagDownloadStarted(BagDownloader bag) {
            // A newly started bag becomes active unless the current active bag is still
            // downloading; in that case it waits in line.
            lock (_activeBagLock) {
                if (ActiveBag != null && !ActiveBag.WhenDownloaded().IsCompleted) {
                    _activeBagDownloaders.Enqueue(bag);
                    return;
                }
                ActiveBag = bag;
            }
        }

        private void OnBagDownloadEnded(BagDownloader bag) {
            lock (_activeBagLock) {
                // Only the active bag's end moves the line on; ends of queued or replaced bags are
                // ignored.
                if (ActiveBag != bag) {
                    return;
                }
                var attempts = 0;
                // If every queued bag has already finished downloading, the queue empties and
                // ActiveBag stays on the bag that just ended.
                while (!_activeBagDownloaders.IsEmpty) {
                    // A failed dequeue is retried. After 10 failures the method returns and leaves
                    // ActiveBag unchanged.
                    if (!_activeBagDownloaders.TryDequeue(out var nextBag)) {
                        attempts++;
                        if (attempts == 10) {
                            return;
                        }
                        continue;
                    }
                    // The first unfinished queued bag becomes active; the ones after it wait for its end.
                    if (!nextBag.WhenDownloaded().IsCompleted) {
                        ActiveBag = nextBag;
                        return;
                    }
                }
            }
        }
    }
}

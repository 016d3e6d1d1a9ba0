using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// Runs queued asynchronous work with at most maxConcurrency items at once, starting them in
    /// the order they were queued.
    /// </summary>
    public class TaskQueue
    {
        private readonly SemaphoreSlim _semaphore;

        public TaskQueue() : this(1)
        {
        }

        public TaskQueue(int maxConcurrency)
        {
            _semaphore = new SemaphoreSlim(maxConcurrency);
        }

        public async Task<T> Enqueue<T>(Func<CancellationToken, Task<T>> taskGenerator, CancellationToken cancellationToken = default)
        {
            // Waiters of a SemaphoreSlim are released first in, first out.
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await taskGenerator(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public Task Enqueue(Func<CancellationToken, Task> taskGenerator, CancellationToken cancellationToken = default)
        {
            return Enqueue(async token =>
            {
                await taskGenerator(token).ConfigureAwait(false);
                return true;
            }, cancellationToken);
        }
    }
}

using System;
using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// Shows a downloader's progress on two bars: the first for all files, the second for the
    /// package (bag) being downloaded.
    /// </summary>
    public static class ProgressBarHelpers
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(250);

        public static async Task UpdateProgressBarsInitial(Downloader downloader, IProgressBar progressBar, IProgressBar subProgressBar)
        {
            progressBar.Activity = "Downloading packages";
            progressBar.Status = "Starting...";
            progressBar.Percent = 0;
            progressBar.Indeterminate = true;
            subProgressBar.Activity = "Downloading package";
            subProgressBar.Status = "Starting...";
            subProgressBar.Percent = 0;
            subProgressBar.Indeterminate = true;
            await progressBar.Show().ConfigureAwait(false);
            await subProgressBar.Show().ConfigureAwait(false);
        }

        /// <summary>
        /// Updates the bars until every bag added so far is downloaded and extracted, then removes
        /// them. Between updates it blocks the calling thread rather than awaiting, so the bars are
        /// updated on the thread that called it (cmdlets may write progress only from their own
        /// thread). A failed download marks the first bar as failed and is rethrown unless
        /// ignoreErrors is set (the caller then learns of it from the downloader itself).
        /// </summary>
        public static async Task ShowDownloadProgressBars(Downloader downloader, IProgressBar progressBar, IProgressBar subProgressBar, bool ignoreErrors = true)
        {
            await UpdateProgressBarsInitial(downloader, progressBar, subProgressBar).ConfigureAwait(false);
            Task done;
            // Bags added while this runs join the wait on the next round.
            while (!(done = downloader.WhenDone()).IsCompleted)
            {
                await UpdateProgressBars(downloader, progressBar, subProgressBar).ConfigureAwait(false);
                Task.WaitAny(new[] { done }, (int)UpdateInterval.TotalMilliseconds, downloader.CancellationToken);
            }

            await UpdateProgressBars(downloader, progressBar, subProgressBar).ConfigureAwait(false);
            if (done.IsFaulted)
            {
                progressBar.Error = true;
                await progressBar.Update().ConfigureAwait(false);
            }

            await subProgressBar.Remove().ConfigureAwait(false);
            await progressBar.Remove().ConfigureAwait(false);
            if (!ignoreErrors || done.IsCanceled)
            {
                await done.ConfigureAwait(false);
            }
        }

        private static async Task UpdateProgressBars(Downloader downloader, IProgressBar progressBar, IProgressBar subProgressBar)
        {
            long total = downloader.GetTotalDownloadSize();
            long downloaded = downloader.GetTotalDownloadedSize();
            progressBar.Indeterminate = total == 0;
            progressBar.Percent = Percent(downloaded, total);
            progressBar.Status = $"{downloader.GetTotalDownloadedFiles()} of {downloader.GetTotalDownloadFiles()} files ({ToMegabytes(downloaded)} of {ToMegabytes(total)} MB)";
            await progressBar.Update().ConfigureAwait(false);

            var bag = downloader.ActiveBag;
            if (bag != null)
            {
                long bagDownloaded = bag.GetTotalDownloadedSize();
                subProgressBar.Activity = string.IsNullOrEmpty(bag.Label) ? "Downloading package" : $"Downloading {bag.Label}";
                subProgressBar.Indeterminate = bag.TotalDownloadSize == 0;
                subProgressBar.Percent = Percent(bagDownloaded, bag.TotalDownloadSize);
                subProgressBar.Status = $"{bag.DownloadedFilesCount} of {bag.DownloadFilesCount} files ({ToMegabytes(bagDownloaded)} of {ToMegabytes(bag.TotalDownloadSize)} MB)";
                await subProgressBar.Update().ConfigureAwait(false);
            }
        }

        private static int Percent(long part, long total) => total <= 0 ? 0 : (int)Math.Min(100, 100 * part / total);

        private static string ToMegabytes(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("0.0");
    }
}

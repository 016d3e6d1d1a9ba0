/*
 * Exposes a ProgressBarModel through the downloader's IProgressBar interface. Each property is
 * forwarded to the model, while showing and removing the bar are left to callbacks given by the
 * owner.
 */
using System;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    /// <summary>
    /// To make it easier to use GUI and non-GUI downloader
    /// </summary>
    public class ProgressBarAdapter: IProgressBar
    {
        public ProgressBarModel ProgressBarModel { get; }
        private readonly Func<ProgressBarAdapter, Task> _show;
        private readonly Func<ProgressBarAdapter, Task> _remove;
        /// <summary>
        /// Set on the first Show, so the show callback runs at most once. Remove leaves it set, so
        /// later Show or Update calls do not call the show callback again.
        /// </summary>
        private bool _shown;

        public ProgressBarAdapter(ProgressBarModel progressBarModel, Func<ProgressBarAdapter, Task> show, Func<ProgressBarAdapter, Task> remove)
        {
            ProgressBarModel = progressBarModel;
            _remove = remove;
            _show = show;
        }

        public string Activity { get => ProgressBarModel.Activity; set => ProgressBarModel.Activity = value; }
        public string Status { get => ProgressBarModel.Status; set => ProgressBarModel.Status = value; }
        public int Percent { get => ProgressBarModel.Percent; set => ProgressBarModel.Percent = value; }
        public bool Indeterminate { get => ProgressBarModel.Indeterminate; set => ProgressBarModel.Indeterminate = value; }
        public bool Error { get => ProgressBarModel.Error; set => ProgressBarModel.Error = value; }

        public async Task Show()
        {
            if (_shown)
            {
                return;
            }

            _shown = true;

            // Null callbacks are accepted; Show then only sets the flag, and Remove does nothing.
            if (_show is not null)
            {
                await _show(this).ConfigureAwait(false);
            }
        }

        public async Task Update()
        {
            // Update only makes sure the bar is shown, since property changes already reach the UI
            // through the model's change notifications.
            await Show().ConfigureAwait(false);
        }

        public async Task Remove()
        {
            if (_remove is not null)
            {
                await _remove(this).ConfigureAwait(false);
            }
        }
    }
}

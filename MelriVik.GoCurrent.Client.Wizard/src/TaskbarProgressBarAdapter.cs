/*
 * Implements the progress bar interface on the taskbar button. Updates go through the taskbar
 * item's dispatcher, so calls may come from any thread; Activity and Status are kept but not
 * shown.
 */
using System.Threading.Tasks;
using System.Windows.Shell;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// Shows the overall install progress on the main window's taskbar button.
    /// </summary>
    public class TaskbarProgressBarAdapter : IProgressBar
    {
        private readonly TaskbarItemInfo _taskbarItemInfo;

        public TaskbarProgressBarAdapter(TaskbarItemInfo taskbarItemInfo)
        {
            _taskbarItemInfo = taskbarItemInfo;
        }

        public string Activity { get; set; }
        public string Status { get; set; }
        public int Percent { get; set; }
        public bool Indeterminate { get; set; }
        public bool Error { get; set; }

        public Task Show() => Update();

        public Task Update()
        {
            return _taskbarItemInfo.Dispatcher.InvokeAsync(() =>
            {
                // Error takes precedence over Indeterminate; otherwise the state is Normal.
                _taskbarItemInfo.ProgressState = Error ? TaskbarItemProgressState.Error
                    : Indeterminate ? TaskbarItemProgressState.Indeterminate
                    : TaskbarItemProgressState.Normal;
                // Maps the 0 to 100 percent to a 0 to 1 fraction, so 45 becomes 0.45.
                _taskbarItemInfo.ProgressValue = Percent / 100.0;
            }).Task;
        }

        public Task Remove()
        {
            // Clears the taskbar progress entirely.
            return _taskbarItemInfo.Dispatcher.InvokeAsync(() => _taskbarItemInfo.ProgressState = TaskbarItemProgressState.None).Task;
        }
    }
}

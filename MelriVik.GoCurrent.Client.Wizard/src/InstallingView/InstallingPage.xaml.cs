/*
 * Drives the page shown while the package engine runs an install instruction, then routes to the
 * next page. The constructor derives the title from the instruction's base command type, wires
 * four progress-bar adapters to the engine's download and progress events, and hooks Loaded.
 * OnLoaded runs the install on a thread-pool task, keeps the reports or the failure, and clears
 * the package engine. After that, a failure other than InstallPackageException leads to the error
 * page. A required restart with RestartComputer set saves the instruction and shuts the
 * application down. Anything else goes to the finished page. The cancel command cancels the shared
 * token and marks the command type as Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.ErrorView;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Wizard.FinishedView;
using MelriVik.GoCurrent.Client.Wizard.Languages;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    /// <summary>
    ///     Interaction logic for InstallingPage.xaml
    /// </summary>
    public partial class InstallingPage
    {
        /// <summary>
        /// Back and the alternative button are turned off; closing stays possible and the button
        /// text is the English Cancel string.
        /// </summary>
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization { CanBack = false, CanClose = true, CanAlt = false, Text = English.Cancel };

        private readonly InstallInstruction _installInstruction;
        /// <summary>
        /// Created in the constructor and shared by the install call and the cancel command; once
        /// cancellation is requested, CommandBinding_OnCanExecute turns the command off.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// This is not readonly because cancelling replaces it with Cancel, and that value is
        /// what the finished page receives.
        /// </summary>
        private CommandType _baseCommandType;

        public InstallingPage(InstallInstruction installInstruction)
        {
            InitializeComponent();
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);

            var viewModel = new InstallingViewModel
            {
                ContainsWindowsUpdateSensitivePackages = PackageMessageHelpers.CheckIfWindowsUpdateSensitive(installInstruction)
            };

            _baseCommandType = PackageMessageHelpers.GetBaseCommandType(installInstruction);
            // Any other command type keeps the view model's default title, "Install in Progress".
            switch (_baseCommandType)
            {
                case CommandType.Remove:
                    viewModel.Title = "Removal in Progress";
                    break;
                case CommandType.Update:
                    viewModel.Title = "Update in Progress";
                    break;
                case CommandType.Install:
                    viewModel.Title = "Install in Progress";
                    break;
            }

            // Progress bars are hooked to the engine's events here, before Loaded starts the
            // install, so events raised from the start have handlers.
            SetupProgressBars(viewModel);
            _installInstruction = installInstruction;
            DataContext = viewModel;
            _cancellationTokenSource = new CancellationTokenSource();

            // The install runs from OnLoaded, which reads the page's NavigationService.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            Exception exception = null;
            IEnumerable<OperationReport> report = null;

            // Captured before the await so that the code after it navigates with the service the
            // page had when it loaded.
            var navigationService = NavigationService;
            // The install runs on a thread-pool task. Results leave it through the report and
            // exception locals, which are read only after the await completes.
            await Task.Run(async () =>
            {
                try
                {
                    var reports = await WizardService.Instance.PackageEngine.InstallAsync(_installInstruction, _cancellationTokenSource.Token).ConfigureAwait(false);
                    // Materialized inside the task, so the later restart check and the finished
                    // page enumerate one fixed list.
                    report = reports.ToList();
                }
                catch (OperationCanceledException ex)
                {
                    // A cancel leaves both report and exception null, so the finished page gets no
                    // reports and no exception.
                    Log.Instance.Info("Operation cancelled by user: " + ex.Message);
                    Log.Instance.Error(ex);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    Log.Instance.Error(ex);
                }

                // Reached after success, cancel or failure, because both catch blocks swallow the
                // exception.
                WizardService.Instance.ClearPackageEngine();
            });

            // An InstallPackageException does not go to the error page; it falls through to the
            // restart check and is handed to the finished page.
            if (exception != null && exception is not InstallPackageException)
            {
                var viewModelError = ErrorPage.GetViewModel(exception, null, true);
                navigationService.Navigate(new ErrorPage(viewModelError, true));
                return;
            }

            var restartRequired = CheckRestartRequired(exception, report);
            if (restartRequired)
            {
                var viewModelInstalling = DataContext as InstallingViewModel;
                // The restart only happens when the RestartComputer option is true; otherwise a
                // required restart still ends on the finished page.
                if (viewModelInstalling is { RestartComputer: true })
                {
                    // The instruction is stored through RestartFunctions before the application
                    // shuts down.
                    RestartFunctions.SetInstallInstructionRestart(_installInstruction);
                    Application.Current.Shutdown();
                    return;
                }
            }

            // Other exception types returned earlier, so the cast yields the
            // InstallPackageException or null; after a cancel, _baseCommandType is Cancel.
            var viewModel = FinishedPage.GetViewModel(_baseCommandType, report, exception as InstallPackageException);
            navigationService.Navigate(new FinishedPage(viewModel, _installInstruction));
        }

        /// <summary>
        /// True when an InstallPackageException asks for a restart, or when the reports hold at
        /// least one error and at least one restart request, which need not be the same report. For
        /// example, reports [error, no restart] and [ok, restart] give true, while only successful
        /// reports that request a restart give false.
        /// </summary>
        private bool CheckRestartRequired(Exception exception, IEnumerable<OperationReport> report)
        {
            if (exception != null)
            {
                var installPackageException = exception as InstallPackageException;
                if (installPackageException is { RestartRequired: true })
                {
                    return true;
                }
            }

            if (report != null)
            {
                if (report.Any(x => x.IsError))
                {
                    if (report.Any(x => x.RestartRequired))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // This is set before cancelling, so the finished page is built with Cancel instead
            // of the original command type.
            _baseCommandType = CommandType.Cancel;
            Log.Instance.Debug("User canceled installation.");
            // Signals the token passed to InstallAsync; OnLoaded treats an
            // OperationCanceledException from the install as a user cancel.
            _cancellationTokenSource.Cancel();
        }

        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Turns the cancel command off once cancellation has been requested, so a second
            // cancel is not offered.
            e.CanExecute = !_cancellationTokenSource.IsCancellationRequested;
        }

        /// <summary>
        /// Each of the four adapters adds its model to the view model's ProgressBars on Show and
        /// removes it on Remove. Both steps go through the UI dispatcher, because the bound
        /// collection must change on the UI thread and the callers continue after
        /// ConfigureAwait(false) awaits.
        /// </summary>
        private void SetupProgressBars(InstallingViewModel installingViewModel)
        {
            var overallProgressBar = new ProgressBarAdapter(new ProgressBarModel
            {
                Activity = "Overall Progress",
                Indeterminate = true
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Add(adapter.ProgressBarModel);
                }));
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Remove(adapter.ProgressBarModel);
                }));
            });

            var packageProgressBar = new ProgressBarAdapter(new ProgressBarModel
            {
                Activity = "Installing package...",
                Indeterminate = true
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Add(adapter.ProgressBarModel);
                }));
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Remove(adapter.ProgressBarModel);
                }));
            });

            // The download bars start with a default model, so unlike the two above they are not
            // indeterminate.
            var downloadProgressBar = new ProgressBarAdapter(new ProgressBarModel(), async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Add(adapter.ProgressBarModel);
                }));
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Remove(adapter.ProgressBarModel);
                }));
            });

            var subDownloadProgressBar = new ProgressBarAdapter(new ProgressBarModel(), async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Add(adapter.ProgressBarModel);
                }));
            }, async adapter =>
            {
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    installingViewModel.ProgressBars.Remove(adapter.ProgressBarModel);
                }));
            });
            // Handlers are added to the engine instance current at construction, and OnLoaded
            // calls ClearPackageEngine after the install. In each handler, cancellation exceptions
            // from progress updates are swallowed so that a user cancel does not escape the
            // handler.
            WizardService.Instance.PackageEngine.DownloadStarted += async (controller, downloader) =>
            {
                try
                {
                    await MelriVik.GoCurrent.Common.Downloader.ProgressBarHelpers.ShowDownloadProgressBars(downloader, downloadProgressBar, subDownloadProgressBar, true).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // user cancel
                }
            };
            WizardService.Instance.PackageEngine.OverallUpdate += async progress =>
            {
                try
                {
                    // Overall progress updates the taskbar adapter first and then the page's
                    // overall bar.
                    await ProgressBarHelpers.OverallUpdate(progress, WizardService.Instance.TaskbarProgressBarAdapter).ConfigureAwait(false);
                    await ProgressBarHelpers.OverallUpdate(progress, overallProgressBar).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // user cancel
                }
            };
            WizardService.Instance.PackageEngine.PackageUpdate += async progress =>
            {
                try
                {
                    await ProgressBarHelpers.PackageUpdate(packageProgressBar, progress).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // user cancel
                }
            };
        }
    }
}

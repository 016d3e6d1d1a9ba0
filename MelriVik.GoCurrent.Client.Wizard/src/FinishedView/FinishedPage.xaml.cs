/*
 * Builds and drives the closing page of the install wizard. GetViewModel filters the operation
 * reports and picks a title and message from the command type and error state. When an error
 * coincides with a required restart, it also adds a pending-updates notice. The page constructor
 * then reads the same view model's flags to decide whether to offer a restart button and whether
 * to override the wizard exit code. The primary command either returns to the installers page or
 * shuts the application down, while the messages control opens links, gives access to the log file
 * and expands detail sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstallersView;
using MelriVik.GoCurrent.Client.Wizard.Languages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Client.Wizard.FinishedView
{
/// <summary>
/// Interaction logic for FinishedPage.xaml
/// </summary>
public partial class FinishedPage : Page   {
    private readonly FinishedViewModel _viewModel;
    /// <summary>
    /// Back is disabled on the final page; the alternate restart button is enabled only later, in
    /// the constructor.
    /// </summary>
    private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization { CanBack = false, Text = English.Close };
    private readonly InstallInstruction _installInstruction;

    public FinishedPage(FinishedViewModel viewModel, InstallInstruction installInstruction) {
        this.InitializeComponent();

        _installInstruction = installInstruction;

        // The restart option appears only when a failure also reports that a restart is needed,
        // the same condition under which GetViewModel adds the pending-updates message.
        if (viewModel.HasError && viewModel.RestartRequired) {
            _buttonCustomization.AltAction = ButtonActionEnum.Action;
            _buttonCustomization.AltText = English.RestartNow;
            _buttonCustomization.CanAlt = true;
        }

        ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
        DataContext = viewModel;
        _viewModel = viewModel;

        // Any error, whether from the exception or from a report, changes the exit code the wizard
        // reports.
        if (viewModel.HasError) {
            WizardService.Instance.OverwriteExitCode = 10;
        }
    }

    /// <summary>
    /// When installException is left null, HasError depends only on the filtered reports.
    /// </summary>
    public static FinishedViewModel GetViewModel(CommandType commandType, IEnumerable<OperationReport> reports, InstallPackageException installException = null) {
        var filteredReports = PackageMessageHelpers.GetReportsWithMessageOrErrors(reports);
        var finishedViewModel = new FinishedViewModel {CommandType = commandType, PackageReports = filteredReports, InstallException = installException};
        // Labels are chosen from the command type and HasError, computed before any restart
        // message is attached.
        PackageMessageHelpers.InstallationLabels(commandType, finishedViewModel.HasError, out var title, out var message);
        finishedViewModel.Title = title;
        finishedViewModel.Message = message;

        if (finishedViewModel.HasError && finishedViewModel.RestartRequired) {
            SetRestartRequiredMessage(finishedViewModel, filteredReports);
        }

        return finishedViewModel;
    }

    private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e) {
        // Without installer metadata, the page clears taskbar progress and returns to the
        // installers list instead of closing the application.
        if (WizardService.Instance.Arguments.InstallerMetadata == null) {
            WizardService.Instance.TaskbarProgressBarAdapter?.Remove();
            NavigationService?.Navigate(new InstallersPage());
            return;
        }

        Application.Current.Shutdown();
    }
    private void CommandBinding_Alt_OnExecuted(object sender, ExecutedRoutedEventArgs e) {
        // The restart is recorded on the instruction passed to the constructor before the
        // application exits.
        RestartFunctions.SetInstallInstructionRestart(_installInstruction);

        Application.Current.Shutdown();
    }

    private void BtnCopy_Click(object sender, ExecutedRoutedEventArgs e) {
        if (!string.IsNullOrWhiteSpace(_viewModel.InstallException.PackageErrorMessage)) {
            Clipboard.SetText(_viewModel.InstallException.PackageErrorMessage);
        }
    }

    /// <summary>
    /// The message is attached to the first report flagged as an error; if no report is flagged,
    /// none receives it.
    /// </summary>
    private static void SetRestartRequiredMessage(FinishedViewModel finishedViewModel, IList<OperationReport> filteredReports) {
        // Get the first report which has a error handled
        var firstErrorReport = filteredReports.FirstOrDefault(r => r.IsError);

        var message = new PackageMessage {
            Type = PackageMessageType.Error,
            Message = "We have detected pending Windows updates, which might have caused the installation to fail. Please make sure all updates are installed, restart the machine and try again."
        };

        if (firstErrorReport != null) {
            firstErrorReport.PsMessages.Add(message);
        }

        finishedViewModel.PackageReports.ToList().Add(firstErrorReport);
    }
}

public partial class FinishedPageMessagesControl : UserControl {
    public FinishedPageMessagesControl() {
        this.InitializeComponent();
    }

    private void MessageButton_OnClick(object sender, ExecutedRoutedEventArgs e) {
        var message = (PackageMessage)e.Parameter;
        // Url takes precedence over Path; with neither set, nothing is launched.
        var url = message.Url ?? message.Path ?? "";

        if (!string.IsNullOrEmpty(url)) {
            System.Diagnostics.Process.Start(url);
        }
    }

    private void ErrorButton_OnClick(object sender, ExecutedRoutedEventArgs e) {
        if (!string.IsNullOrWhiteSpace(SODebug.LastFilePath)) {
            // Holding left Ctrl copies the last debug file path to the clipboard instead of
            // opening it.
            if (Keyboard.IsKeyDown(Key.LeftCtrl)) {
                Clipboard.SetText(SODebug.LastFilePath);
            } else {
                System.Diagnostics.Process.Start(SODebug.LastFilePath);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// The parameter is the hidden details element to show, either a DockPanel or a TextBlock. The
    /// TextBlock that holds the clicked hyperlink is then collapsed, so the link disappears once
    /// used; the cast requires the event to come from a Hyperlink inside a TextBlock.
    /// </summary>
    private void DetailsLink_OnClick(object sender, ExecutedRoutedEventArgs e) {
        if (e.Parameter is DockPanel dockPanel) {
            dockPanel.Visibility = Visibility.Visible;
        }
        if (e.Parameter is TextBlock textBlock) {
            textBlock.Visibility = Visibility.Visible;
        }
        ((TextBlock)((Hyperlink)e.OriginalSource).Parent).Visibility = Visibility.Collapsed;

        e.Handled = true;
    }
}

public class FinishedViewModel {
    public InstallPackageException InstallException { get; set; }
    public CommandType CommandType { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Each flag is recomputed from the current reports on every read, and a null report list
    /// counts as no messages and no restart.
    /// </summary>
    public bool HasMessages =>
        PackageReports?.Any(x => x.PsMessages != null && x.PsMessages.Count > 0) == true;
    public bool HasError => InstallException != null || PackageMessageHelpers.AnyErrorsInReports(PackageReports);
    /// <summary>
    /// Generic success means there is no error and no report carries any message.
    /// </summary>
    public bool IsGenericSuccess => !HasError && !HasMessages;
    public bool RestartRequired => InstallException?.RestartRequired == true || PackageReports?.Any(x => x.RestartRequired) == true;
    public IEnumerable<OperationReport> PackageReports { get; set; }
}
}

using System.Windows;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView;
using MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Client.Wizard.InstallersView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Client.Wizard.ServersView;
using MelriVik.GoCurrent.Client.Wizard.SettingsView;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// One frame for the pages, the wizard buttons below it and the manager menu beside it.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel = new MainWindowViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            ButtonService.Instance.SetButtons(BackButton, AltButton, NextButton, CloseButton, _viewModel,
                (Style)FindResource("DefaultButton"), (Style)FindResource("ActionButton"),
                (Style)FindResource("RemoveButton"), (Style)FindResource("WarningButton"));
            WizardService.Instance.TaskbarProgressBarAdapter = new TaskbarProgressBarAdapter(TaskbarItemInfo);
        }

        /// <summary>
        /// A resume after restart goes to its install overview; installer metadata with package
        /// groups to its installer; an installer link to the installer from its servers; anything
        /// else to the list of installers.
        /// </summary>
        public void OpenFirstPage(WizardArguments arguments)
        {
            var navigationService = Frame.NavigationService;
            var installInstruction = arguments.InstallInstruction;
            if (installInstruction != null)
            {
                PageHelpers.Navigate(navigationService, () => InstallOverviewPage.GetViewModel(
                    WizardService.Instance.PackageEngine.PrepareInstall(installInstruction.Install, installInstruction.Parameters, installInstruction.UpdateInstanceMode)));
            }
            else if (arguments.InstallerMetadata?.PackageGroups != null)
            {
                InstallerPage.NavigateToPage(navigationService, arguments.InstallerMetadata, arguments.SelectFirst, arguments.InstanceName, arguments.UpdateInstanceMode);
            }
            else if (arguments.InstallerMetadata?.Guid != null)
            {
                InstallerPage.NavigateToPage(navigationService, arguments.InstallerMetadata.Guid.Value);
            }
            else
            {
                Frame.Navigate(new InstallersPage());
            }
        }

        private void Installers_OnClick(object sender, RoutedEventArgs e) => Frame.Navigate(new InstallersPage());

        private void Installed_OnClick(object sender, RoutedEventArgs e) => Frame.Navigate(new InstalledPackagesPage(OnViewHistory));

        private void History_OnClick(object sender, RoutedEventArgs e) => Frame.Navigate(new InstalledPackagesHistoryPage());

        private void Servers_OnClick(object sender, RoutedEventArgs e) => Frame.Navigate(new ServersPage());

        private void Settings_OnClick(object sender, RoutedEventArgs e) => Frame.Navigate(new SettingsPage());

        private void Close_OnClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The history command of an installed row sends the row's name, which opens the history
        /// filtered by it.
        /// </summary>
        private void OnViewHistory(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(sender == null ? new InstalledPackagesHistoryPage() : new InstalledPackagesHistoryPage(sender));
        }
    }
}

/*
 * Shows a warning before an install and lets it go ahead. The page only displays its view model
 * with a warning-styled action button. Running that command passes the prepared instruction on to
 * InstallingPage unchanged, and nothing here checks for pending updates itself.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstallingView;

namespace MelriVik.GoCurrent.Client.Wizard.WindowsUpdatesPending
{
    /// <summary>
    /// Warns before installing packages that are sensitive to pending Windows updates.
    /// </summary>
    public partial class WindowsUpdatesPendingPage : Page
    {
        private readonly WindowsUpdatesPendingViewModel _viewModel;
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization { ButtonAction = ButtonActionEnum.Warning };

        public WindowsUpdatesPendingPage(WindowsUpdatesPendingViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            DataContext = viewModel;
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Does nothing when the page has no navigation service.
            NavigationService?.Navigate(new InstallingPage(_viewModel.InstallInstruction));
        }
    }

    public class WindowsUpdatesPendingViewModel
    {
        public InstallInstruction InstallInstruction { get; set; }
    }
}

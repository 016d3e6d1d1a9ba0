/*
 * Code-behind for the optional-dependencies page. When its command runs, it merges the checked
 * optional packages with the install item's own queries and prepares a single install. It then
 * moves to the arguments page if one is needed, or else to the install overview.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.ArgumentsView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.OptionalPackagesView
{
    public partial class OptionalPackagesPage
    {
        private readonly OptionalPackagesViewModel _optionalPackagesViewModel;

        public OptionalPackagesPage(OptionalPackagesViewModel viewModel)
        {
            _optionalPackagesViewModel = viewModel;
            InitializeComponent();
            DataContext = viewModel;
        }

        private IViewModel GetNextViewModel()
        {
            var selected = new List<PackageQuery>();
            // Checked optional queries come first, followed by the item's own queries. With
            // nothing checked, the list holds only the item's queries.
            selected.AddRange(_optionalPackagesViewModel.Packages
                .Where(p => p.Checked)
                .Select(p => p.PackageQuery));
            selected.AddRange(_optionalPackagesViewModel.InstallItemModel.PackageQueries);
            // Arguments and update mode come from the original install item, so the optional
            // packages are prepared under the same ones.
            InstallInstruction installInstruction = WizardService.Instance.PackageEngine.PrepareInstall(selected, _optionalPackagesViewModel.InstallItemModel.Arguments, _optionalPackagesViewModel.InstallItemModel.UpdateInstanceMode, false);
            ArgumentsViewModel viewModel = ArgumentsPage.GetViewModelIfNecessary(installInstruction, null);
            if (viewModel != null)
                return viewModel;
            return InstallOverviewPage.GetViewModel(installInstruction, null);
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The method group is the factory that PageHelpers.Navigate calls to get the next view
            // model, so the install is prepared through that call.
            PageHelpers.Navigate<IViewModel>(NavigationService, GetNextViewModel);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}

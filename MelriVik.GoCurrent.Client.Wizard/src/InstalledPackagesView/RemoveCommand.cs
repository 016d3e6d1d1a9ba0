/*
 * WPF command that starts removal of an installed package or instance. Execute accepts either
 * model and passes it, with the other argument null, to RemovePackagePage.GetViewModel through
 * PageHelpers.Navigate on the stored page's NavigationService.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Client.Wizard.RemovePackageView;
using MelriVik.GoCurrent.Common.FileRegistry;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public class RemoveCommand : ICommand
    {
        private readonly Page _page;

        public RemoveCommand(Page page)
        {
            _page = page;
        }

        public event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {

            // Any other parameter type, including null, does nothing.
            if (parameter is InstalledPackageModel installedPackageModel)
            {
                Process(installedPackageModel, null);
                return;
            }

            if (parameter is InstalledInstanceModel installedInstanceModel)
            {
                Process(null, installedInstanceModel);
            }

        }

        private void Process(InstalledPackageModel installedPackageModel, InstalledInstanceModel installedInstanceModel)
        {
            // Callback handed to PageHelpers.Navigate; given a navigation service and a view
            // model, it opens the page that PageHelpers maps that view model to.
            void Loaded(NavigationService navService, IViewModel viewModel)
            {
                navService.Navigate(PageHelpers.GetPageForViewModel(viewModel));
            }

            PageHelpers.Navigate(
                _page.NavigationService,
                () => RemovePackagePage.GetViewModel(installedPackageModel, installedInstanceModel),
                Loaded);
        }
    }
}

/*
 * Command bound to the package list: executing it with an install item sends the page on to that
 * item's next step. Items marked NoGo report that they cannot execute.
 */
using System;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;

namespace MelriVik.GoCurrent.Client.Wizard.InstallerView
{
    public class SelectPackageCommand : ICommand
    {
        private readonly InstallerPage _installerPage;

        public SelectPackageCommand(InstallerPage page)
        {
            _installerPage = page;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A null or non-item parameter returns true; only an item flagged NoGo returns false.
            var installItemModel = parameter as InstallItemModel;
            return installItemModel == null || !installItemModel.NoGo;
        }

        public void Execute(object parameter)
        {
            var installItemModel = parameter as InstallItemModel;
            // Parameters that are not an InstallItemModel are ignored, so no navigation happens
            // without an item.
            if (installItemModel != null)
            {
                _installerPage.NavigateToNextPage(installItemModel);
            }
        }

        protected virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

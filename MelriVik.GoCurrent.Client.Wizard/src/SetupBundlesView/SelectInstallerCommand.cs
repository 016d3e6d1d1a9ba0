namespace MelriVik.GoCurrent.Client.Wizard.SetupBundlesView
{
    using System;
    using System.Windows.Input;
    using MelriVik.GoCurrent.Client.Wizard.InstallerView;
    using Label = System.Windows.Controls.Label;
    using Page = System.Windows.Controls.Page;

    /// <summary>
    /// Opens the installer page for the selected bundle, navigating from the page that owns the
    /// command.
    /// </summary>
    public class SelectInstallerCommand : ICommand
    {
        private readonly Page _ownerPage;

        public SelectInstallerCommand(Page ownerPage)
        {
            _ownerPage = ownerPage;
        }

        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        /// <returns>true if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        public void Execute(object parameter)
        {
            // Any other parameter, including null, is ignored without navigating.
            if (parameter is Guid param)
            {
                // Uses the owner page's NavigationService, so the page must be hosted where
                // navigation is available.
                InstallerPage.NavigateToPage(_ownerPage.NavigationService, param);
            }
        }

        public event EventHandler CanExecuteChanged;
    }
}

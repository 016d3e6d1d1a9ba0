/*
 * Turns a check-for-updates request, either for a whole installed instance or for a single
 * installed package, into package queries. It then asks the package engine to prepare an install
 * from them and navigates the wizard page to the result. Execute dispatches on the parameter's
 * type, and both paths end in Process. Process gives PageHelpers.Navigate a factory that returns
 * the no-updates view model when the prepared instruction has no packages with an action, and the
 * install overview model otherwise. Failures lead to an error page, except a login-required
 * exception with a Microsoft client id anywhere in the inner-exception chain, which opens the
 * login page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Client.Wizard.ErrorView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Client.Wizard.LoginView;
using MelriVik.GoCurrent.Client.Wizard.NoUpdatesAvailableView;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public class CheckForUpdatesCommand : ICommand
    {
        /// <summary>
        /// Page whose NavigationService is read when Process runs, so navigation starts from the
        /// page that owns this command.
        /// </summary>
        private readonly System.Windows.Controls.Page _page;

        public CheckForUpdatesCommand(System.Windows.Controls.Page page)
        {
            _page = page;
        }

        public bool CanExecute(object parameter)
        {
            // Always executable; CanExecuteChanged is raised only when OnCanExecuteChanged is
            // called.
            return true;
        }

        public void Execute(object parameter)
        {
            // An instance is checked before a package; any other parameter, including null, does
            // nothing.
            if (parameter is InstalledInstanceModel installedInstanceModel)
            {
                ProcessInstalledInstanceModel(installedInstanceModel);
                return;
            }

            if (parameter is InstalledPackageModel installedPackageModel)
            {
                ProcessInstalledPackageModel(installedPackageModel);
            }
        }

        private void ProcessInstalledInstanceModel(InstalledInstanceModel installedInstanceModel)
        {
            // Packages without a VersionQuery are skipped. Ids are trimmed and lowercased, and the
            // instance name is attached. The server list holds the package's source server when
            // one is set and is empty otherwise. If no package has a query, the list is empty but
            // is still passed on.
            var checkForUpdates = installedInstanceModel.Packages
                .Where(p => p.VersionQuery is not null)
                .Select(p => new PackageQuery
                {
                    Id = p.Id.Trim().ToLower(), 
                    VersionQuery = p.VersionQuery,
                    InstanceName = installedInstanceModel.InstanceName,
                    Servers = p.ServerSourceGuid.HasValue ? [p.ServerSourceGuid.Value] : []
                }).ToList();

            Process(checkForUpdates);
        }

        private void ProcessInstalledPackageModel(InstalledPackageModel installedPackageModel)
        {
            // Unlike the instance path, the id is used as given, and no instance name or servers
            // are set.
            PackageQuery checkForUpdate = new()
            {
                Id = installedPackageModel.Id,
                VersionQuery = installedPackageModel.VersionQuery,
            };

            Process([checkForUpdate]);
        }

        private void Process(List<PackageQuery> checkForUpdates)
        {
            void Loaded(NavigationService navService, IViewModel viewModel)
            {
                PageHelpers.Navigate(navService, viewModel);
            }

            void OnError(NavigationService navService, Exception ex)
            {
                // Walks the exception and then each inner exception, so a login requirement
                // wrapped by other exceptions is still found; a login exception without a
                // Microsoft client id is treated as an ordinary error.
                for (var e = ex; e != null; e = e.InnerException)
                {
                    if (e is LoginRequiredException { MicrosoftClientId: not null } loginRequired)
                    {
                        navService.Navigate(new LoginPage(new LoginViewModel
                        {
                            ServerName = loginRequired.ServerName,
                            ServerId = loginRequired.ServerId,
                            MicrosoftClientId = loginRequired.MicrosoftClientId,
                            MicrosoftAuthorityEndpoint = loginRequired.MicrosoftAuthorityEndpoint
                        }));
                        return;
                    }
                }

                // The error page is built from the outermost exception, not from the inner ones
                // examined above.
                var viewModel = ErrorPage.GetViewModel(ex, null, true);
                navService.Navigate(new ErrorPage(viewModel, false));
            }

            PageHelpers.Navigate<IViewModel>(_page.NavigationService, () =>
            {
                var installInstruction = WizardService.Instance.PackageEngine.PrepareInstall(checkForUpdates);
                // A count of zero means the prepared instruction has nothing to install or update,
                // so the no-updates view is shown instead of the install overview.
                if (installInstruction.Cache.PackageWithAction.Count == 0)
                {
                    return NoUpdatesAvailableViewModel.GetViewModel(installInstruction);
                }
                return InstallOverviewPage.GetViewModel(installInstruction);
            }, Loaded, OnError);
        }

        public event EventHandler CanExecuteChanged;

        public virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

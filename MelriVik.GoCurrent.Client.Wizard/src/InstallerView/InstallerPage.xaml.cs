/*
 * Moves the wizard from choosing an install item to the next screen. A page instance gives its
 * view model a SelectPackageCommand, so choosing an item calls NavigateToNextPage. The static
 * NavigateToPage overloads build the installer view model and hand PageHelpers.Navigate a factory
 * that produces the next view model. GetNextViewModel picks the screen that follows. For a new
 * install it first offers optional dependencies that are not yet installed, then prepares the
 * install instruction and shows the arguments page if needed, or else the install overview.
 * Updates skip the optional-package and arguments steps.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.ArgumentsView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Client.Wizard.NoUpdatesAvailableView;
using MelriVik.GoCurrent.Client.Wizard.OptionalPackagesView;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Wizard.InstallerView
{
    public partial class InstallerPage
    {
        public InstallerPage(InstallerViewModel viewModel)
        {
            InitializeComponent();
            // The command keeps a reference to this page, so executing it routes back to
            // NavigateToNextPage.
            viewModel.SelectPackageCommand = new SelectPackageCommand(this);
            DataContext = viewModel;
        }

        public void NavigateToNextPage(InstallItemModel selectedPackage)
        {
            PageHelpers.Navigate<IViewModel>(NavigationService, () => GetNextViewModel(selectedPackage));
        }

        /// <summary>
        /// With selectFirst, a valid first package is taken without showing the list: NoGo leads to
        /// the no-updates screen, otherwise straight to that package's next step. A missing or
        /// invalid first package, or selectFirst false, shows the package list.
        /// </summary>
        public static void NavigateToPage(NavigationService navigationService, InstallerMetadata installerMetadata, bool selectFirst, 
            string instanceName, UpdateInstanceMode updateInstanceMode)
        {
            PageHelpers.Navigate<IViewModel>(navigationService, () =>
            {
                var viewModel = GetViewModelHelper.GetViewModel(installerMetadata, instanceName, updateInstanceMode);
                if (selectFirst)
                {
                    var firstPackage = viewModel.Packages.FirstOrDefault();
                    if (firstPackage != null && !firstPackage.IsInvalid)
                    {
                        if (firstPackage.NoGo)
                            return new NoUpdatesAvailableViewModel();
                        else
                            return GetNextViewModel(viewModel.Packages.First());
                    }
                }
                return viewModel;
            });
        }

        public static void NavigateToPage(NavigationService navigationService, Guid installerGuid)
        {
            PageHelpers.Navigate<InstallerViewModel>(navigationService, () => GetViewModelHelper.GetViewModel(installerGuid));
        }

        /// <summary>
        /// Example: a new install whose single optional dependency is not installed and has a
        /// matching version returns OptionalPackagesViewModel. With no such dependency, an
        /// instruction is prepared, and the arguments view model is returned if ArgumentsPage
        /// supplies one, else the overview.
        /// </summary>
        public static IViewModel GetNextViewModel(InstallItemModel selectedInstallItem)
        {
            if (!selectedInstallItem.IsUpdate)
            {
                var optionalPackages = new ObservableCollection<OptionalPackageModel>();
                // lets handle optional dependencies
                foreach (var optionalDependency in selectedInstallItem.OptionalDependencies)
                {
                    // Dependencies already in the package registry are not offered again.
                    var alreadyInstalled = WizardService.Instance.PackageRegistry.GetInstalled(optionalDependency.Id);
                    if (alreadyInstalled == null)
                    {
                        // The version is chosen from the sources cached for this dependency,
                        // narrowed by its version query and servers; a null result drops the
                        // dependency from the offer.
                        var selectedPackage = GetViewModelHelper.SelectVersionHelper(new SourceListAdapter(WizardService.Instance.ServersCache.GetSourceListForPackage(optionalDependency.Id)), optionalDependency.Id, optionalDependency.VersionQuery, optionalDependency.Servers);
                        if (selectedPackage != null)
                            optionalPackages.Add(new OptionalPackageModel
                            {
                                Name = selectedPackage.Name, Description = selectedPackage.Id, Id = selectedPackage.Id, PackageQuery = optionalDependency
                            });
                    }
                }

                // The optional-packages screen appears only when at least one dependency survived;
                // otherwise the flow continues as if there were none.
                if (optionalPackages.Count > 0)
                {
                    return new OptionalPackagesViewModel
                    {
                        Packages = optionalPackages,
                        InstallItemModel = selectedInstallItem
                    };
                }
            }

            // This instruction covers only the item's own queries; when optional packages are
            // offered, OptionalPackagesPage prepares its own instruction that includes the checked
            // ones.
            var installInstruction = WizardService.Instance.PackageEngine.PrepareInstall(selectedInstallItem.PackageQueries, selectedInstallItem.Arguments, selectedInstallItem.UpdateInstanceMode, false);

            // Updates never visit the arguments page and go directly to the install overview.
            if (!selectedInstallItem.IsUpdate)
            {
                var viewModel = ArgumentsPage.GetViewModelIfNecessary(installInstruction, null);
                if (viewModel != null)
                    return viewModel;
            }

            return InstallOverviewPage.GetViewModel(installInstruction, null);
        }
    }
}

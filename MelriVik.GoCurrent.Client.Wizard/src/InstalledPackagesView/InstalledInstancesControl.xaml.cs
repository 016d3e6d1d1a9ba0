/*
 * A WPF control for installed instances: clicking a row expands its detail panel and collapses the
 * rest, and an options button opens a page for changing the instance's update strategy. When that
 * page returns, the chosen strategy is saved on every registry package with the instance's name.
 * Choosing Automatic while no installed package's file path contains the client service id
 * prepares an install of that service and moves on to the install overview page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Collections.Generic;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstallOptionsView;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    /// <summary>
    /// Interaction logic for InstalledInstancesControl.xaml
    /// </summary>
    public partial class InstalledInstancesControl : UserControl
    {
        /// <summary>
        /// Holds the expand state across clicks, so each new expansion first collapses whatever was
        /// open before.
        /// </summary>
        readonly WpfConverts.ExpandPanelHelper _expandPanelHelper = new WpfConverts.ExpandPanelHelper();
        private InstalledInstanceModel _installedInstanceModel;

        public InstalledInstancesControl()
        {
            InitializeComponent();
        }

        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only StackPanel rows that hold a child named ExpandPanel react; other clicks are
            // ignored.
            if (sender is StackPanel clickedElement)
                if (clickedElement.FindName("ExpandPanel") is StackPanel expandablePanel)
                {
                    _expandPanelHelper.CollapseAll();
                    _expandPanelHelper.SetExpanded(clickedElement, expandablePanel);
                }
        }

        private void InstallOptions_ButtonClick(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.CommandParameter is InstalledInstanceModel instanceModel)
            {
                // Kept in a field because the return callback gets only the view model, and it
                // needs this instance's name later.
                _installedInstanceModel = instanceModel;

                // The current strategy goes in as a string, the same form the callback compares
                // and parses on return.
                var vm = new InstallOptionsViewModel(instanceModel.UpdateStrategy.ToString());

                var page = new InstallOptionsPageFunction(vm);
                // Subscribed before navigating so the page's return value reaches this control.
                page.MyReturnValue += InstallOptionsOnMyReturnValue;
                NavigationService.GetNavigationService(this)?.Navigate(page);
            }
        }

        private void InstallOptionsOnMyReturnValue(object sender, InstallOptionsViewModel installOptionsViewModel)
        {
            var selectedUpdateStrategy = installOptionsViewModel.UpdateStrategy;

            // The lookup is by instance name, so several packages can be updated from one choice.
            var packagesWithInstanceName = WizardService.Instance.PackageRegistry.GetInstalledInstance(_installedInstanceModel.InstanceName);
            foreach (var package in packagesWithInstanceName)
            {
                // A strategy string that does not parse to UpdateStrategy leaves every package
                // unchanged, though the "Automatic" check below still runs.
                if (package != null && Enum.TryParse(selectedUpdateStrategy, out UpdateStrategy updateStrategy))
                {
                    package.UpdateStrategy = updateStrategy;
                    WizardService.Instance.PackageRegistry.InstalledPackages.NewData(package, true).Save();
                }
            }

            if (selectedUpdateStrategy == UpdateStrategy.Automatic.ToString())
            {
                var installedPackages = WizardService.Instance.PackageRegistry.InstalledPackages.GetAll();
                // Detection is a substring match on file paths, not an id lookup.
                var clientServiceIsInstalled = installedPackages.Any(x => x.FilePath.Contains("go-current-client-service"));
                if (!clientServiceIsInstalled)
                {
                    var packages = new List<PackageQuery>()
                    {
                        new PackageQuery()
                        {
                            Id = "go-current-client-service",
                            VersionQuery = "!^"
                        }
                    };

                    var installInstruction = WizardService.Instance.PackageEngine.PrepareInstall(packages);
                    // The overview is opened from the options page itself; if the sender is some
                    // other object, the install is prepared but no page is shown.
                    if (sender is InstallOptionsPageFunction installOptionsPage)
                        installOptionsPage.NavigationService?.Navigate(
                            new InstallOverviewPage(InstallOverviewPage.GetViewModel(installInstruction, Languages.English.UpdateClientServiceInstall)));
                }
            }

        }
    }
}

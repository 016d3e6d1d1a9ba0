/*
 * Code-behind for the installed-packages list. Mouse-up on an item expands only that item's panel
 * through ExpandPanelHelper, one button opens InstallerPage, and the install-options button opens
 * InstallOptionsPageFunction for the clicked package. When that page function returns, the chosen
 * update strategy is saved to the package's registry file and to its list model. Switching to
 * Automatic while the client service is not installed then opens an install overview for that
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Common.Interfaces;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstallOptionsView;
using MelriVik.GoCurrent.Client.Wizard.InstallOverviewView;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Client.Wizard.WpfConverts;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.FileRegistry;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.Modules.Forms;
using Form = MelriVik.Modules.Forms.Form;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
	/// <summary>
	/// Interaction logic for InstalledPackagesControl.xaml
	/// </summary>
	public partial class InstalledPackagesControl : System.Windows.Controls.UserControl
	{
		private InstalledPackageModel _installedPackageModel;
		private readonly ExpandPanelHelper _expandPanelHelper = new ExpandPanelHelper();
		public InstalledPackagesControl()
		{
			InitializeComponent();
		}
		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			NavigationService.GetNavigationService(this).Navigate(new InstallerPage(null));
		}


		private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (sender is StackPanel itemPanel)
			{
				if(itemPanel.FindName("ExpandPanel") is StackPanel expandPanel)
				{
					_expandPanelHelper.CollapseAll();
					_expandPanelHelper.SetExpanded(itemPanel, expandPanel);
				}
			}
		}

		private void InstallOptions_ButtonClick(object sender, RoutedEventArgs e)
		{
			// Ignores clicks that do not come from a Button whose CommandParameter is an
			// InstalledPackageModel.
			if (!(sender is Button button) || !(button.CommandParameter is InstalledPackageModel installedPackageModel))
			{
				return;
			}

			// Kept in a field because the return handler runs later and needs it; a second click
			// before returning replaces it.
			_installedPackageModel = installedPackageModel;

			// The strategy travels as its enum name and is parsed back with Enum.TryParse; a name
			// that does not parse ends the handler without saving.
			var installOptions = new InstallOptionsPageFunction(new InstallOptionsViewModel(installedPackageModel.UpdateStrategy.ToString()));
			installOptions.MyReturnValue += InstallOptionsOnMyReturnValue;
			NavigationService.GetNavigationService(this)?.Navigate(installOptions);
		}

		private void InstallOptionsOnMyReturnValue(object sender, InstallOptionsViewModel installOptionsViewModel)
		{
			var selectedUpdateStrategy = installOptionsViewModel.UpdateStrategy;
			// With no installed-package directory, nothing is saved.
			if (WizardService.Instance.PackageRegistry.InstalledDir == null)
			{
				return;
			}

			var installedPackages = WizardService.Instance.PackageRegistry.InstalledPackages.GetAll(true);
			// The registry entry is the package installed under this id without an instance, as
			// the list shows it.
			var packageJson = installedPackages.FirstOrDefault(x => x.Data.Package.Id == _installedPackageModel.Id && string.IsNullOrWhiteSpace(x.Data.Package.InstanceName));
			
			if (packageJson == null || !Enum.TryParse(selectedUpdateStrategy, out UpdateStrategy updateStrategy))
			{
				return;
			}

			// The registry file is written before the list model changes.
			packageJson.Data.UpdateStrategy = updateStrategy;
			packageJson.Save();
			_installedPackageModel.UpdateStrategy = updateStrategy;

			// Only a switch to Automatic can need the background client service.
			if (updateStrategy != UpdateStrategy.Automatic)
			{
				return;
			}
			
			// Detects the service by a substring in the file path of any installed entry, not by
			// package id.
			var clientServiceIsInstalled = WizardService.Instance.PackageRegistry.InstalledPackages.GetAll(true).Any(x => x.FilePath.Contains("go-current-client-service"));
			if (clientServiceIsInstalled)
			{
				return;
			}
			var childPackages = new List<PackageQuery>
				{
					new PackageQuery
					{
						Id = "go-current-client-service",
						VersionQuery = "!^"
					}
				};
			// The install is prepared before the sender check. The overview opens through the
			// options page's own navigation service, because the handler's sender is that page
			// function.
			var instructions = WizardService.Instance.PackageEngine.PrepareInstall(childPackages);
			if (!(sender is InstallOptionsPageFunction installOptionsPage))
			{
				return;
			}
			installOptionsPage.NavigationService?.Navigate(new InstallOverviewPage(InstallOverviewPage.GetViewModel(instructions, Languages.English.UpdateClientServiceInstall)));
		}
	}
}

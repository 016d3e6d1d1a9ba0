/*
 * Prepares and confirms a removal. GetViewModel wraps whichever installed package or instance it
 * gets in a one-element list, has the package engine prepare the removal instruction, and picks
 * the name to show. The page only displays that model with a Remove-styled action button. Its
 * command hands the prepared instruction to InstallingPage, which then takes over.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView;
using MelriVik.GoCurrent.Client.Wizard.InstallingView;
using MelriVik.GoCurrent.Client.Wizard.Languages;

namespace MelriVik.GoCurrent.Client.Wizard.RemovePackageView
{
    /// <summary>
    /// Confirms the removal of an installed package or a whole instance; Remove starts it.
    /// </summary>
    public partial class RemovePackagePage : Page
    {
        private readonly RemovePackageViewModel _viewModel;
        /// <summary>
        /// Styles the action button as a removal and captions it Remove.
        /// </summary>
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization
        {
            ButtonAction = ButtonActionEnum.Remove,
            Text = English.Remove
        };

        public RemovePackagePage(RemovePackageViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            DataContext = viewModel;
        }

        /// <summary>
        /// Exactly one of the two models is given; the engine prepares the removal of that package
        /// or of every package of that instance.
        /// </summary>
        public static IViewModel GetViewModel(InstalledPackageModel installedPackageModel, InstalledInstanceModel installedInstanceModel)
        {
            // A null model leaves its list empty; if both were given, both the package and the
            // instance would be passed.
            var packageIds = new List<string>();
            var instanceNames = new List<string>();
            if (installedPackageModel != null)
            {
                packageIds.Add(installedPackageModel.Id);
            }
            if (installedInstanceModel != null)
            {
                instanceNames.Add(installedInstanceModel.InstanceName);
            }

            // The package name is shown in preference to the instance name.
            return new RemovePackageViewModel
            {
                Name = installedPackageModel?.Name ?? installedInstanceModel?.InstanceName,
                InstallInstruction = WizardService.Instance.PackageEngine.PrepareRemoval(packageIds, instanceNames)
            };
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Nothing happens when the page is not hosted in a navigation frame.
            NavigationService?.Navigate(new InstallingPage(_viewModel.InstallInstruction));
        }
    }

    public class RemovePackageViewModel : IViewModel
    {
        public string Name { get; set; }
        public InstallInstruction InstallInstruction { get; set; }
    }
}

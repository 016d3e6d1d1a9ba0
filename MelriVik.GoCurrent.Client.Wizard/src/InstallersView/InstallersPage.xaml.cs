/*
 * Builds the list of installers this page offers. Installer data comes from the wizard service
 * sorted by name, and an installer is kept only if its Guid is not empty and at least one of its
 * server Guids matches a server instance in the servers cache. Each kept installer becomes a
 * display model in the view model's collection. That collection then becomes the page's
 * DataContext, together with a selection command tied to this page.
 */
namespace MelriVik.GoCurrent.Client.Wizard.InstallersView
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;
    using MelriVik.GoCurrent.Client.Common.Models;
    using MelriVik.GoCurrent.Client.Wizard.InstallerView;
    using MelriVik.GoCurrent.Client.Wizard.SetupBundlesView;
    using MelriVik.GoCurrent.Common.Servers.Models;

    /// <summary>
    /// Interaction logic for InstallersPage.xaml
    /// </summary>
    public partial class InstallersPage
    {
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization
                                                                            {
                                                                                WizardMode = false
                                                                            };

        public InstallersPage()
        {
            InitializeComponent();
            // Buttons are registered before the view model is loaded, with wizard mode turned off.
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);

            LoadViewModel();
        }

        private void LoadViewModel()
        {
            var model = new InstallersViewModel(this)
                            {
                                SetupBundles = new ObservableCollection<InstallerModel>(),
                            };

            // OrderBy is deferred, so the sort runs when the loop enumerates it, and models are
            // added in name order.
            var allInstallers = WizardService.Instance.InstallersData.Data.Installers.OrderBy(i => i.Name);

            foreach (Installer installer in allInstallers)
            {
                // An installer with an empty Guid is left out even if it lists known servers.
                if (installer.Guid == System.Guid.Empty)
                    continue;

                // For example, an installer whose servers are [A, B] is shown when the cache holds
                // an instance with Guid B; one with no servers never matches and is hidden.
                if (installer.Servers.Any(s => WizardService.Instance.ServersCache.ServersDataService.ServerInstancesData.Any(i => i.Guid == s)))
                {
                    model.SetupBundles.Add(new InstallerModel
                    {
                        Name = installer.Name,
                        Description = installer.Description,
                        Guid = installer.Guid
                    }); 
                }
            }

            DataContext = model;
        }
    }

    public class InstallersViewModel
    {
        public ICommand SelectInstallerCommand { get; set; }

        public ObservableCollection<InstallerModel> SetupBundles { get; set; }

        public InstallersViewModel(Page page)
        {
            // The command keeps the page so that, when it executes, it can navigate through this
            // page's NavigationService.
            SelectInstallerCommand = new SelectInstallerCommand(page);
        }
    }
}

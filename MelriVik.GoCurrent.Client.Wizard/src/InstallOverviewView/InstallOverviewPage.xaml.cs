/*
 * Shows the summary the wizard displays before an install, update or removal runs, and builds the
 * view model it binds to. GetViewModel turns an InstallInstruction's parameter requests into one
 * SetupEntry per request, each holding version lines for its packages and the parameters fit to
 * display. The page keeps its own reference to the instruction. When the options page reports a
 * new update strategy, the handler applies it to the selected packages and replaces that reference
 * with a freshly prepared instruction. The action button then sends the current instruction either
 * to the Windows-updates-pending page or straight to the installing page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Parameters;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Client.Wizard.InstallingView;
using MelriVik.GoCurrent.Client.Wizard.InstallOptionsView;
using MelriVik.GoCurrent.Client.Wizard.Languages;
using MelriVik.GoCurrent.Client.Wizard.WindowsUpdatesPending;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Wizard.InstallOverviewView
{
    public partial class InstallOverviewPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Not readonly: InstallOptionsOnMyReturnValue replaces it with a newly prepared
        /// instruction, and the action button uses whichever one is current.
        /// </summary>
        private InstallInstruction _installInstruction;
        private readonly InstallOverviewViewModel _viewModel;
        private readonly ButtonCustomization _buttonCustomization = new()
        {
            ButtonAction = ButtonActionEnum.Action,
            Text = English.Install,
        };

        public InstallOverviewPage(InstallOverviewViewModel viewModel)
        {
            InitializeComponent();
            _installInstruction = viewModel.InstallInstruction;
            // Overrides the value GetViewModel set. Here it comes from the first selected package
            // in Install, even if that strategy is the enum default, and falls back to Latest only
            // when no package is selected.
            viewModel.UpdateStrategyOverview = _installInstruction.Install.FirstOrDefault(i => !i.NotSelected)?.UpdateStrategy.ToString() ?? UpdateStrategy.Latest.ToString();
            _viewModel = viewModel;

            // Install and any other command type keep the Install text; Remove also switches the
            // button to the remove action.
            switch (viewModel.BaseCommandType)
            {
                case CommandType.Update:
                    _buttonCustomization.Text = English.Update;
                    break;
                case CommandType.Remove:
                    _buttonCustomization.Text = English.Remove;
                    _buttonCustomization.ButtonAction = ButtonActionEnum.Remove;
                    break;
            }
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            
            this.DataContext = viewModel;
        }

        private void CommandBinding_OnExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Only packages that have a cache contribute a manifest. If the check reports
            // sensitivity, the user goes to the pending-updates page first; otherwise they go
            // straight to installing. Without a NavigationService nothing happens.
            if (WindowsUpdatesSensitivity.CheckForWindowsUpdateSensitivity(_installInstruction.Cache.PackageWithAction.Where(p => p.Cache != null).Select(p => p.Cache.Manifest)))
            {
                NavigationService?.Navigate(new WindowsUpdatesPendingPage(new WindowsUpdatesPendingViewModel { InstallInstruction = _installInstruction }));
            }
            else
            {
                NavigationService?.Navigate(new InstallingPage(_installInstruction));
            }
        }

        private void CommandBinding_OnCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        /// <summary>
        /// One-way: the button is disabled and the link hidden, so the details panel stays open for
        /// the rest of the page's life.
        /// </summary>
        private void DetailsButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                button.IsEnabled = false;
            }
            DetailsLink.Visibility = System.Windows.Visibility.Collapsed;
            DetailsPanel.Visibility = System.Windows.Visibility.Visible;
        }

        private void OptionsButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var installOptionsPage = new InstallOptionsPageFunction(new InstallOptionsViewModel(_viewModel.UpdateStrategyOverview));
            // Subscribed before navigating, so the handler is attached by the time the options
            // page saves.
            installOptionsPage.MyReturnValue += InstallOptionsOnMyReturnValue;
            NavigationService?.Navigate(installOptionsPage);
        }

        /// <summary>
        /// Refreshes the displayed strategy on the view model and on every setup entry, then
        /// applies the parsed strategy to the instruction and prepares it again.
        /// </summary>
        private void InstallOptionsOnMyReturnValue(object sender, InstallOptionsViewModel installOptionsViewModel)
        {
            string updateStrategyString = installOptionsViewModel.UpdateStrategy;
            _viewModel.UpdateStrategyOverview = installOptionsViewModel.UpdateStrategy;
            _viewModel.SetupEntries.ForEach(entry =>
            {
                entry.UpdateStrategyOverview = updateStrategyString;
            });

            // Empty or whitespace text means Latest. Any other text must exactly name an
            // UpdateStrategy member, such as "Latest", or Enum.Parse throws.
            UpdateStrategy updateStrategy = string.IsNullOrWhiteSpace(updateStrategyString) ? UpdateStrategy.Latest : (UpdateStrategy)Enum.Parse(typeof(UpdateStrategy), updateStrategyString);
            // Packages marked NotSelected keep their previous strategy.
            foreach (var package in _installInstruction.Install.Where(i => !i.NotSelected))
            {
                package.UpdateStrategy = updateStrategy;
            }

            // Carries each package's current parameters into the new preparation, keyed by package
            // id; two contexts with the same id make ToDictionary throw.
            var parameters = _installInstruction.Cache.PackageWithAction.ToDictionary(g => g.Package.Id, g => g.Parameters);

            // Only the field is replaced; the next options change and the install command both
            // work from this prepared instruction.
            _installInstruction = WizardService.Instance.PackageEngine.PrepareInstall(_installInstruction.Install, parameters, _installInstruction.UpdateInstanceMode);
        }

        public static void NavigateToPage(System.Windows.Navigation.NavigationService navigationService, InstallInstruction installInstruction)
        {
            PageHelpers.Navigate(navigationService, () => GetViewModel(installInstruction));
        }

        /// <summary>
        /// Builds one SetupEntry per parameter request, each with its own lists; genericMessage
        /// passes through unchanged.
        /// </summary>
        public static InstallOverviewViewModel GetViewModel(InstallInstruction installInstruction, string genericMessage = null)
        {
            var overviewSetupEntries = new List<OverviewSetupEntry>();
            var argumentsSetupEntries = new List<ArgumentsSetupEntry>();
            var setupEntries = new List<SetupEntry>();
            string updateStrategy = "";
            foreach (var parameterRequest in installInstruction.Cache.ParameterRequests)
            {
                ParameterManagement finalizedManagementCopy = parameterRequest.CopyOfFinalizedParameters();

                foreach (var context in parameterRequest.PackageContexts)
                {
                    // Remove takes precedence over a previous version. For example, 1.0 updated to
                    // 2.0 gives "v1.0 -> v2.0", removing 2.0 gives "v2.0 -> Remove", and with no
                    // previous version the text is just "v2.0".
                    string version = $"v{context.Package.Version}";
                    if(context.Cache.CommandType == CommandType.Remove)
                    {
                        version = $"v{context.Package.Version} -> Remove";
                    }
                    else if (!string.IsNullOrWhiteSpace(context.Cache.PreviousVersion))
                    {
                        version = $"v{context.Cache.PreviousVersion} -> v{context.Package.Version}";
                    }
                    // Without an instance name the Text ends in a trailing space, e.g. "App v2.0
                    // ".
                    string instance = "";
                    if (!string.IsNullOrWhiteSpace(context.Package.InstanceName))
                    {
                        instance = $"({context.Package.InstanceName})";
                    }
                    overviewSetupEntries.Add(new OverviewSetupEntry
                    {
                        Id = context.Package.Id,
                        Name = context.Package.Name,
                        PreviousVersion = context.Cache.PreviousVersion,
                        Version = context.Package.Version,
                        Text = $"{context.Package.Name} {version} {instance}"
                    });

                    // Masking and removal act on this new dictionary, so the finalized values stay
                    // unchanged. The loop enumerates a second copy because a dictionary cannot
                    // change while it is being enumerated. The indexer throws if the package id
                    // has no entry.
                    var parameters = new Dictionary<string, string>(finalizedManagementCopy.GetParameters()[context.Package.Id]);
                    foreach (var parameter in new Dictionary<string, string>(finalizedManagementCopy.GetParameters()[context.Package.Id]))
                    {
                        var manifestParameter = context.Cache.Manifest.Parameters.FirstOrDefault(p => p.Key == parameter.Key);
                        // A parameter the manifest declares is dropped only when marked Hidden,
                        // even if its value is empty. An undeclared parameter is dropped when its
                        // value is empty or whitespace.
                        if (manifestParameter?.Hidden ?? string.IsNullOrWhiteSpace(parameter.Value))
                        {
                            parameters.Remove(parameter.Key);
                            continue;
                        }

                        // Undeclared parameters and other widgets are shown as entered. Passwords
                        // become a fixed row of asterisks whatever their length, and connection
                        // strings and path pickers are rewritten by the VariousUtils helper.
                        switch (manifestParameter?.Widget)
                        {
                            case WidgetEnum.Password:
                                parameters[parameter.Key] = "***************";
                                break;
                            case WidgetEnum.ConnectionString:
                            case WidgetEnum.FolderPicker:
                            case WidgetEnum.FilePicker:
                                parameters[parameter.Key] = VariousUtils.ObfuscateConnectionString(parameters[parameter.Key]);
                                break;
                        }
                    }
                    
                    // A package whose parameters were all removed gets no arguments entry.
                    if(parameters.Count > 0)
                    {
                        argumentsSetupEntries.Add(new ArgumentsSetupEntry {PackageName = context.Package.Name, Parameters = parameters});
                    }
                }
                // This does not depend on the current request, so every SetupEntry gets the same
                // text: the first package with an action whose strategy is not the enum default,
                // else Latest.
                PackageContext packageContext = installInstruction.Cache.PackageWithAction.FirstOrDefault(p => p.UpdateStrategy != default(UpdateStrategy));
                updateStrategy = packageContext?.UpdateStrategy.ToString() ?? UpdateStrategy.Latest.ToString();

                setupEntries.Add(new SetupEntry
                {
                    ArgumentsSetupEntries = argumentsSetupEntries,
                    OverviewSetupEntries = overviewSetupEntries,
                    SettingsSetupEntry = new SettingsSetupEntry { InstanceName = parameterRequest.InstanceName },
                    UpdateStrategyOverview = updateStrategy
                });
                // Fresh lists, so the next request's packages do not land in the entry just added.
                argumentsSetupEntries = new List<ArgumentsSetupEntry>();
                overviewSetupEntries = new List<OverviewSetupEntry>();
            }

            // Recomputed here so the result carries a strategy even when there are no parameter
            // requests and the loop left the empty string.
            PackageContext newPackageContext = installInstruction.Cache.PackageWithAction.FirstOrDefault(p => p.UpdateStrategy != default(UpdateStrategy));
            updateStrategy = newPackageContext?.UpdateStrategy.ToString() ?? UpdateStrategy.Latest.ToString();

            return new InstallOverviewViewModel{InstallInstruction = installInstruction, GenericMessage = genericMessage, UpdateStrategyOverview = updateStrategy, SetupEntries = setupEntries,  BaseCommandType = installInstruction.GetBaseCommandType()};
        }
    }
    
    public class InstallOverviewViewModel : IViewModel,INotifyPropertyChanged
    {
        public string GenericMessage { get; set; } = "";
        /// <summary>
        /// Any command type other than Install, including Remove, shows the update wording.
        /// </summary>
        public string Title => BaseCommandType == CommandType.Install ? English.ReadyToInstall : English.ReadyToUpdate;
        public string Instructions => BaseCommandType == CommandType.Install ? English.ClickInstall :  English.ClickUpdate;
        private string _updateStrategyOverview;
        public CommandType BaseCommandType { get; set; }
        public InstallInstruction InstallInstruction { get; set; }
        public List<SetupEntry> SetupEntries { get; set; }

        /// <summary>
        /// Raises PropertyChanged so bound text refreshes when the options page returns a new
        /// strategy.
        /// </summary>
        public string UpdateStrategyOverview
        {
            get { return _updateStrategyOverview; }
            set
            {
                _updateStrategyOverview = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    /// <summary>
    /// Groups one parameter request's packages, their displayed parameters and the request's
    /// instance name.
    /// </summary>
    public class SetupEntry : INotifyPropertyChanged
    {
        public List<OverviewSetupEntry> OverviewSetupEntries { get; set; }
        public List<ArgumentsSetupEntry> ArgumentsSetupEntries { get; set; }
        public SettingsSetupEntry SettingsSetupEntry { get; set; }
        
        public event PropertyChangedEventHandler PropertyChanged;

        private string _updateStrategyOverview;
        public string UpdateStrategyOverview
        {
            get { return _updateStrategyOverview; }
            set
            {
                _updateStrategyOverview = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UpdateStrategyOverview)));
            }
        }
    }
    
    public class OverviewSetupEntry
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string PreviousVersion { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Parameters hold display values already filtered and masked by GetViewModel.
    /// </summary>
    public class ArgumentsSetupEntry
    {
        public string PackageName { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
    }

    public class SettingsSetupEntry
    {
        public string InstanceName { get; set; }
    }
}

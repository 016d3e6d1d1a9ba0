/*
 * Lists the stored servers for editing and writes changes back. The constructor wraps each server
 * of ServersData in a row model whose connection state starts as Unknown. It gives each command
 * this page, through which the command can reach GetViewModel and Save. Save replaces the whole
 * server list and writes it to disk.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Common.Servers.Models;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    /// <summary>
    /// The servers of Servers.json in priority order: add, remove, reorder and log out.
    /// </summary>
    public partial class ServersPage : Page
    {
        /// <summary>
        /// Marks this page as not a wizard step for the button service.
        /// </summary>
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization { WizardMode = false };
        private readonly ServersViewModel _viewModel;

        public ServersPage()
        {
            InitializeComponent();
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
            // The collection is a copy of the stored list, so removing or reordering rows changes
            // nothing stored until Save is called.
            _viewModel = new ServersViewModel
            {
                Servers = new ObservableCollection<ServerInstanceViewModel>(WizardService.Instance.ServersData.Data.Servers
                    .Select(s => new ServerInstanceViewModel { ServerInstance = s, IsConnected = ConnectionEnum.Unknown })),
                AddServerCommand = new AddServerCommand(this, WizardService.Instance.ServersCache),
                RemoveCommand = new RemoveCommand(this),
                MoveUpCommand = new MoveUpCommand(this),
                MoveDownCommand = new MoveDownCommand(this)
            };
            DataContext = _viewModel;
        }

        public ServersViewModel GetViewModel() => _viewModel;

        public void Save(List<ServerInstance> servers)
        {
            // The given list replaces the stored one outright, order included.
            WizardService.Instance.ServersData.Data.Servers = servers;
            WizardService.Instance.ServersData.Save();
        }
    }

    public class ServersViewModel
    {
        public ObservableCollection<ServerInstanceViewModel> Servers { get; set; }
        public ICommand AddServerCommand { get; set; }
        public ICommand RemoveCommand { get; set; }
        public ICommand MoveUpCommand { get; set; }
        public ICommand MoveDownCommand { get; set; }
    }

    public class ServerInstanceViewModel
    {
        private ICommand _logoutCommand;

        public ServerInstance ServerInstance { get; set; }
        public ConnectionEnum IsConnected { get; set; }
        /// <summary>
        /// Created on first read and kept, so it stays tied to the ServerInstance the row had then.
        /// </summary>
        public ICommand LogoutCommand => _logoutCommand ??= new LogoutCommand(ServerInstance);
    }

    public enum ConnectionEnum
    {
        Unknown,
        Connected
    }
}

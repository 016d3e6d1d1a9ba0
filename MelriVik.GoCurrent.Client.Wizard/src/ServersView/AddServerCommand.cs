/*
 * Adds a server to the servers list by way of a separate page. Executing the command always
 * creates an empty ServerInstanceModel and navigates from the servers page to a ServerInstancePage
 * for it. The command then waits for that page's MyReturnValue event. When the event fires, the
 * returned URL becomes a new entry at the top of the list, the whole list is saved through the
 * servers page, and RestClientService is told about the new entry's Guid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Wizard.UpdateInstanceView;
using MelriVik.GoCurrent.Common.Servers.Models;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    public class AddServerCommand : ICommand
    {
        private readonly ServersPage _serversPage;
        private readonly ServersCache _serversCache;

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            ProcessAddInstance();
        }

        public AddServerCommand(ServersPage serversPage, ServersCache serversCache)
        {
            _serversPage = serversPage;
            _serversCache = serversCache;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        private void ProcessAddInstance()
        {
            var instanceModel = new ServerInstanceModel();
            var serverInstancePage = new ServerInstancePage(instanceModel, _serversCache);

            // The handler is attached before navigating, so the value the new page returns is
            // routed back to AddInstanceOnMyReturn.
            serverInstancePage.MyReturnValue += AddInstanceOnMyReturn;

            var navService = NavigationService.GetNavigationService(_serversPage);
            navService.Navigate(serverInstancePage);
        }

        private void AddInstanceOnMyReturn(object sender, ServerInstanceModel serverInstanceModel)
        {
            // Without a ServersViewModel as the page's data context, the returned value is dropped
            // and nothing is saved.
            var serversViewModel = _serversPage.DataContext as ServersViewModel;
            if (serversViewModel is not null)
            {
                // Each new entry gets a fresh Guid, the name "Untitled" and a connected state;
                // only the URL comes from the returned model.
                var newServerInstance = new ServerInstanceViewModel
                {
                    ServerInstance = new ServerInstance
                    {
                        Guid = Guid.NewGuid(),
                        Name = "Untitled",
                        Url = serverInstanceModel.Url
                    },
                    IsConnected = ConnectionEnum.Connected
                };

                // A URL already in the list ends the handler here, before anything is inserted,
                // saved or sent.
                if (serversViewModel.Servers.Count(si => si.ServerInstance.Url == newServerInstance.ServerInstance.Url) > 0)
                {
                    return;
                }

                // Index 0 makes the new server the first item, which changes what move-up allows,
                // so that command re-queries at the end.
                serversViewModel.Servers.Insert(0, newServerInstance);
                _serversPage?.Save(serversViewModel.Servers.Select(s => s.ServerInstance).ToList());

                RestClientService.UpdateServerInstance(newServerInstance.ServerInstance.Guid, _serversCache);

                var vm = _serversPage.DataContext as ServersViewModel;
                (vm?.MoveUpCommand as MoveUpCommand)?.OnCanExecuteChanged();
            }
        }
    }
}

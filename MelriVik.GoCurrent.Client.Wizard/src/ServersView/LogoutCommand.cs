/*
 * Logs out of a server through the wizard's shared auth cache. CanExecute checks the instance
 * given to the constructor, while Execute logs out the instance passed as its parameter and then
 * raises CanExecuteChanged so that bound controls re-query.
 */
using System;
using System.Windows.Input;
using MelriVik.GoCurrent.Common.Servers.Models;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    public class LogoutCommand : ICommand
    {
        private ServerInstance _serverInstance;

        public event EventHandler CanExecuteChanged;

        protected virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            var serverInstance = parameter as ServerInstanceViewModel;
            if (serverInstance != null)
            {
                ProcessLogoutInstance(serverInstance);

                // The event is raised only when the parameter is a ServerInstanceViewModel; any
                // other parameter leaves the command untouched.
                OnCanExecuteChanged();
            }
        }

        public LogoutCommand(ServerInstance serverInstance)
        {
            _serverInstance = serverInstance;
        }

        public bool CanExecute(object parameter)
        {
            // A command built with a null instance can never execute.
            if (_serverInstance == null)
            {
                return false;
            }
            return WizardService.Instance.ServersAuthCacheService.IsLoggedIn(_serverInstance.Guid);
        }

        private void ProcessLogoutInstance(ServerInstanceViewModel serverInstance)
        {
            WizardService.Instance.ServersAuthCacheService.Logout(serverInstance.ServerInstance.Guid);
        }
    }
}

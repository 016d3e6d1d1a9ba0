/*
 * Removes a server from the page's ServersViewModel list and saves the remaining list through the
 * page. CanExecute is always true. Execute ignores parameters that are not a
 * ServerInstanceViewModel. After a removal it has both move commands re-query, because a different
 * item may now be first or last.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    public class RemoveCommand : ICommand
    {
        private readonly ServersPage _serversPage;

        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            if (parameter is ServerInstanceViewModel serverInstance)
            {
                ProcessRemoveInstance(serverInstance);
                var vm = _serversPage.DataContext as ServersViewModel;
                (vm?.MoveUpCommand as MoveUpCommand)?.OnCanExecuteChanged();
                (vm?.MoveDownCommand as MoveDownCommand)?.OnCanExecuteChanged();
            }
        }

        public RemoveCommand(ServersPage serversPage)
        {
            _serversPage = serversPage;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        private void ProcessRemoveInstance(ServerInstanceViewModel serverInstance)
        {
            // Without a ServersViewModel as the data context, nothing is removed or saved.
            var vm = _serversPage.DataContext as ServersViewModel;
            if (vm != null)
            {
                int currentIndex = vm.Servers.IndexOf(serverInstance);
                // An item that is not in the list gives index -1 and is skipped, but the current
                // list is still saved.
                if (currentIndex >= 0)
                {
                    vm.Servers.RemoveAt(currentIndex);
                }
                
                _serversPage.Save(vm.Servers.Select(s => s.ServerInstance).ToList());
            }
        }
    }
}

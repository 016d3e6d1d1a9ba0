/*
 * Moves a server one place earlier in the list of the ServersViewModel that is the page's
 * DataContext, then saves the whole list's order through the page. CanExecute and the move itself
 * both rely on CanMoveUp. After a move, Execute raises CanExecuteChanged on this command and on
 * the view model's MoveDownCommand, so controls bound to either one re-query.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    /// <summary>
    /// Swaps a server with the one before it and saves the new order of the whole list.
    /// </summary>
    public class MoveUpCommand : ICommand
    {
        private readonly ServersPage _serversPage;

        public event EventHandler CanExecuteChanged;

        public virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Execute(object parameter)
        {
            var serverInstance = parameter as ServerInstanceViewModel;

            if (serverInstance != null)
            {
                ProcessMoveUpInstance(serverInstance);

                OnCanExecuteChanged();
                var vm = _serversPage.DataContext as ServersViewModel;
                (vm?.MoveDownCommand as MoveDownCommand)?.OnCanExecuteChanged();
            }
        }

        public MoveUpCommand(ServersPage serversPage)
        {
            _serversPage = serversPage;
        }

        public bool CanExecute(object parameter)
        {
            // A null parameter or one of another type yields false, so the command stays disabled
            // when nothing is selected.
            return parameter is ServerInstanceViewModel serverInstance && CanMoveUp(serverInstance);
        }

        private void ProcessMoveUpInstance(ServerInstanceViewModel serverInstance)
        {
            if (!CanMoveUp(serverInstance))
            {
                return;
            }

            var vm = _serversPage.DataContext as ServersViewModel;
            if (vm != null)
            {
                int currentIndex = vm.Servers.IndexOf(serverInstance);
                int nextIndex = currentIndex - 1;
                // This always holds after the CanMoveUp guard; index 0 never moves.
                if (nextIndex >= 0)
                {
                    // Removing and then inserting one place earlier swaps neighbours; for example,
                    // C at index 2 in [A,B,C] gives [A,B] and then [A,C,B].
                    vm.Servers.RemoveAt(currentIndex);
                    vm.Servers.Insert(nextIndex, serverInstance);
                }
                // Save receives the ServerInstance models in their new display order.
                _serversPage.Save(vm.Servers.Select(s => s.ServerInstance).ToList());
            }
        }

        private bool CanMoveUp(ServerInstanceViewModel selectedItem)
        {
            var vm = _serversPage.DataContext as ServersViewModel;
            // An item not in the list has index -1, so it cannot move up.
            return vm.Servers.IndexOf(selectedItem) > 0;
        }
    }
}

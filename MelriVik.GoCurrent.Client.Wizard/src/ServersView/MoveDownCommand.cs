/*
 * Moves a server one place down in the page's ServersViewModel list and saves the new order.
 * CanExecute and the move itself both rely on CanMoveDown, which is false for the last item. After
 * a move, this command and the move-up command both raise CanExecuteChanged, because the item's
 * new position decides what each of them allows.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard.ServersView
{
    public class MoveDownCommand : ICommand
    {
        private readonly ServersPage _serversPage;

        public event EventHandler CanExecuteChanged;

        public MoveDownCommand(ServersPage serversPage)
        {
            _serversPage = serversPage;
        }

        public virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object parameter)
        {
            return parameter is ServerInstanceViewModel serverInstance && CanMoveDown(serverInstance);
        }

        public void Execute(object parameter)
        {
            var serverInstance = parameter as ServerInstanceViewModel;
            if (serverInstance != null)
            {
                ProcessMoveDownInstance(serverInstance);

                OnCanExecuteChanged();
                var vm = _serversPage.DataContext as ServersViewModel;
                (vm?.MoveUpCommand as MoveUpCommand)?.OnCanExecuteChanged();
            }
        }

        private void ProcessMoveDownInstance(ServerInstanceViewModel serverInstance)
        {
            // Execute can be called without CanExecute, so the check is repeated here; for the
            // last item the method returns without saving.
            if (!CanMoveDown(serverInstance))
            {
                return;
            }

            var vm = _serversPage.DataContext as ServersViewModel;
            // Example: with three servers, an item at index 1 is removed and then inserted at
            // index 2, which swaps it with the last item.
            int currentIndex = vm.Servers.IndexOf(serverInstance);
            int nextIndex = currentIndex + 1;
            if (nextIndex < _serversPage.GetViewModel().Servers.Count)
            {
                vm.Servers.RemoveAt(currentIndex);
                vm.Servers.Insert(nextIndex, serverInstance);
            }

            // The list is saved after the index check whether or not the move took place.
            _serversPage.Save(vm.Servers.Select(s => s.ServerInstance).ToList());
        }

        private bool CanMoveDown(ServerInstanceViewModel selectedItem)
        {
            var vm = _serversPage.DataContext as ServersViewModel;
            // Count - 1 is the last index, so the last item gives false, and so does an empty
            // list, where IndexOf returns -1 and -1 < -1 fails.
            return vm.Servers.IndexOf(selectedItem) < vm.Servers.Count - 1;
        }
    }
}

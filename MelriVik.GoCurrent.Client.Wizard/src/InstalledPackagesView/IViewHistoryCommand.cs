/*
 * An ICommand that also announces history requests through ViewHistoryCommanded.
 */
using System.Windows;
using System.Windows.Input;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public interface IViewHistoryCommand : ICommand
    {
        event RoutedEventHandler ViewHistoryCommanded;
    }
}

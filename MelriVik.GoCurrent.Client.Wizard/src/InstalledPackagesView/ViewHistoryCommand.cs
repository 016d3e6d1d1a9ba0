/*
 * Command that turns a click on an installed item into a ViewHistoryCommanded event: a package
 * yields its Name, an instance its InstanceName, and anything else yields null.
 */
using System;
using System.Windows;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    public class ViewHistoryCommand : IViewHistoryCommand
    {
        public event EventHandler CanExecuteChanged;
        public event RoutedEventHandler ViewHistoryCommanded;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            OnViewHistoryCommanded(parameter);
        }

        protected virtual void OnViewHistoryCommanded(object parameter)
        {
            string installedName = null;
            if (parameter is InstalledPackageModel installedPackage)
            {
                installedName = installedPackage.Name;
            }
            else if (parameter is InstalledInstanceModel installedInstance)
            {
                installedName = installedInstance.InstanceName;
            }
            // The name is passed as the sender argument with null event args, so listeners must
            // read sender, which may be null.
            ViewHistoryCommanded?.Invoke(installedName, null);
        }
    }
}

using System;
using System.Windows;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Common;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// Reads the arguments (which may install, uninstall or hand over to a newer client and exit),
    /// sets up the shared services, records the servers of given installer metadata and opens the
    /// main window on the first page.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            WizardArguments arguments;
            try
            {
                arguments = ArgumentProcessor.ProcessArguments(e.Args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Update Service", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            SODebug.Init(0, 0, 7, false, arguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory);
            var service = WizardService.Instance;
            service.Init(arguments);

            // Gives the metadata's servers their Guids, which the installer page looks them up by.
            if (arguments.InstallerMetadata != null &&
                InstallerHelpers.ProcessMetadata(arguments.InstallerMetadata, service.InstallersData.Data, service.ServersData.Data))
            {
                service.InstallersData.Save();
                service.ServersData.Save();
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            mainWindow.OpenFirstPage(arguments);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            e.ApplicationExitCode = WizardService.Instance.OverwriteExitCode ?? e.ApplicationExitCode;
            base.OnExit(e);
        }
    }
}

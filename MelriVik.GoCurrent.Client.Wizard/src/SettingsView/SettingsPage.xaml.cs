/*
 * Code-behind for the settings page. Two reflection-backed grid views bind the general settings
 * form and the file storage form to the shared client settings data, and each form's user edits
 * are validated and then saved back to that data. Changing the file storage folder starts a flow
 * driven by dialogs: it may move, merge or copy the old folder into the new one, updates the
 * setting, and restarts the client Windows service if that service is running. The other handlers
 * log out of all servers, clear stored files on a background task, produce debug reports, report
 * the service's health and open a help page.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Adapters;
using MelriVik.Modules.Forms.Wpf.Views;
using System.ServiceProcess;
using Block = System.Windows.Documents.Block;
using ListBox = System.Windows.Controls.ListBox;

namespace MelriVik.GoCurrent.Client.Wizard.SettingsView
{
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// _view holds the general settings form and _viewFileStorage holds the file storage form;
        /// both are bound to the same ClientSettings.Data object.
        /// </summary>
        private readonly View<Grid> _view = new GridLayoutView();
        private readonly View<Grid> _viewFileStorage = new GridLayoutView();
        private readonly SettingsForm _settingsForm = new SettingsForm();
        private readonly FileStorageForm _fileStorageForm = new FileStorageForm();
        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization() { WizardMode = false };

        public SettingsPage()
        {
            InitializeComponent();
            ButtonService.Instance.RegisterButtons(this, _buttonCustomization);

            // An empty or whitespace-only install folder is replaced with the default before the
            // form loads its values.
            if (string.IsNullOrWhiteSpace(WizardService.Instance.ClientSettings.Data.InstancesInstallDir))
            {
                WizardService.Instance.ClientSettings.Data.InstancesInstallDir = ClientConstants.DefaultInstancesDir;
            }

            _settingsForm.DataChangedByUser += SettingsForm_DataChangedByUser;
            _fileStorageForm.DataChangedByUser += FileStorageForm_DataChangedByUser;

            // Each view gets its adapter, its form and its data source before LoadData fills the
            // form and Render builds the panel that is then added to the page.
            _view.SetDataSourceAdapter(new ReflectionAdapter());
            _view.AddForm(_settingsForm);
            _view.SetDataSource(WizardService.Instance.ClientSettings.Data);
            _view.LoadData();
            _view.Render();

            InputForm.Children.Add(_view.Panel);

            _viewFileStorage.SetDataSourceAdapter(new ReflectionAdapter());
            _viewFileStorage.AddForm(_fileStorageForm);
            _viewFileStorage.SetDataSource(WizardService.Instance.ClientSettings.Data);
            _viewFileStorage.LoadData();
            _viewFileStorage.Render();

            FileStorageFormContainer.Children.Add(_viewFileStorage.Panel);

            // The logout button is evaluated on Loaded rather than once in the constructor, so its
            // state is rechecked each time the page is loaded.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LogoutButton.IsEnabled = AnyLoggedIn();
        }

        private bool AnyLoggedIn()
        {
            // This loop only writes each server's login state to the console; the result comes
            // from the Any call below, which is true as soon as one cached server is logged in.
            foreach (var s in WizardService.Instance.ServersCache.ServersDataService.ServerInstancesData)
            {
                Console.WriteLine(WizardService.Instance.ServersAuthCacheService.IsLoggedIn(s.Guid));
            }
            return WizardService.Instance.ServersCache.ServersDataService.ServerInstancesData.Any(s => WizardService.Instance.ServersAuthCacheService.IsLoggedIn(s.Guid));
        }

        private void SettingsForm_DataChangedByUser(object sender, EventArgs e)
        {
            // Only an exactly empty value is reset to the default; a value of spaces goes on to
            // validation.
            if (_settingsForm.InstancesInstallDir.Value == string.Empty)
            {
                _settingsForm.InstancesInstallDir.Value = ClientConstants.DefaultInstancesDir;
            }

            // Invalid input returns before anything is written, so the stored settings keep their
            // last valid values.
            if (!_view.IsValid())
            {
                return;
            }

            // Access is granted only to a folder that already exists; a path that does not exist
            // yet is still saved, but gets no grant here.
            if (Directory.Exists(_settingsForm.InstancesInstallDir.Value))
            {
                FileHelpers.GrantInstancesDir(_settingsForm.InstancesInstallDir.Value);
            }

            // SaveData copies the form values into ClientSettings.Data, and Save then writes that
            // object out.
            _view.SaveData();
            WizardService.Instance.ClientSettings.Save();
        }

        private void FileStorageForm_DataChangedByUser(object sender, EventArgs e)
        {
            if (_fileStorageForm.FileStorageDir.Value == string.Empty)
            {
                _fileStorageForm.FileStorageDir.Value = ClientConstants.DefaultFileStorageDir;
            }

            // The cleanup interval must parse as an int: for example "7" is saved as 7 days, while
            // "7.5" or an empty field returns before any setting changes.
            if (!_viewFileStorage.IsValid() || !int.TryParse(_fileStorageForm.FileCleanupIntervalDays.Value, out int cleanupDays))
            {
                return;
            }

            // The interval is saved at this point, so it is kept even if the folder change below
            // is cancelled or fails.
            WizardService.Instance.ClientSettings.Data.FileCleanupIntervalDays = cleanupDays;
            WizardService.Instance.ClientSettings.Save();

            // The old folder is read from the saved settings and the new one from the form;
            // FileStorageDirectory changes only on the No answer or after a move succeeds.
            string oldDirectory = WizardService.Instance.ClientSettings.Data.FileStorageDirectory;
            string newDirectory = _fileStorageForm.FileStorageDir.Value;

            // The paths are compared without case or a trailing backslash, so the same folder
            // written another way starts no move that would delete it.
            if (string.Equals(oldDirectory?.TrimEnd('\\'), newDirectory?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!Directory.Exists(oldDirectory))
            {
                // A missing old folder stops the flow with an error, and the stored setting keeps
                // its old value.
                MessageBox.Show($"The specified old directory '{oldDirectory}' could not be found. verify the path or update it manually in ClientSettings.json before proceeding.",
                    "Directory Not Found", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            var result = MessageBox.Show(
                "Would you like to move the existing data from the old directory to the new one? " +
                "Moving the data ensures that everything will work as expected.",
                "Confirm File Storage Relocation",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
            {
                // Cancel puts the old path back into the form and leaves the stored setting as it
                // was.
                _fileStorageForm.FileStorageDir.Value = oldDirectory;

                return;
            }

            if (result == MessageBoxResult.No)
            {
                // No switches to the new folder without moving anything, so the existing data
                // stays in the old folder.
                WizardService.Instance.ClientSettings.Data.FileStorageDirectory = newDirectory;
                WizardService.Instance.ClientSettings.Save();

                return;
            }

            bool merge = false;

            // The merge prompt appears only when the target folder already exists; otherwise merge
            // stays false and the data is moved or copied whole.
            if (Directory.Exists(newDirectory))
            {
                var mergeResult = MessageBox.Show(
                    "The target directory already exists and may contain important data. Do you want to merge the contents from both folders? " +
                    "Selecting 'No' will overwrite the existing folder.",
                    "Move Data",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                if (mergeResult == MessageBoxResult.Cancel)
                {
                    MessageBox.Show(
                        "The move operation has been canceled. No changes have been made to the file storage location.",
                        "Operation Canceled",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (mergeResult == MessageBoxResult.Yes)
                {
                    merge = true;
                }
                else
                {
                    // Choosing No here deletes the existing target folder and everything in it at
                    // once, before the move below runs.
                    Directory.Delete(newDirectory, true);
                }
            }

            try
            {
                // The move, the settings update, the success message and the service restart all
                // run inside the delegate passed to PageHelpers.Navigate, and its result callback
                // goes back to the previous page.
                PageHelpers.Navigate(NavigationService,
                    () =>
                    {
                        MoveOrCopyDirectory(oldDirectory, newDirectory, merge);
                        // The setting changes only after MoveOrCopyDirectory returns, so if the
                        // move throws, the old folder stays configured.
                        WizardService.Instance.ClientSettings.Data.FileStorageDirectory = newDirectory;
                        WizardService.Instance.ClientSettings.Save();

                        MessageBox.Show(
                            "The data has been successfully moved. If the client service is installed and running, it will now be restarted to apply the updated settings.",
                            "Operation Successful",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        RestartService();

                        return "Success";
                    },
                    (navService, value) => { navService.GoBack(); });
            }
            catch (Exception ex)
            {
                // An exception caught here is reported only through this dialog, with its message.
                MessageBox.Show("Failed to move data: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void MoveOrCopyDirectory(string sourceDir, string destinationDir, bool merge)
        {
            // Folders on the same drive root can be moved in place; across drives the data is
            // merged or copied and then the source is deleted.
            if (string.Equals(GetDriveLetter(sourceDir), GetDriveLetter(destinationDir), StringComparison.OrdinalIgnoreCase))
            {
                // Source files that lose the newer-wins check in MergeDirectories are still in the
                // source tree here, and they are deleted along with it.
                if (merge)
                {
                    MergeDirectories(sourceDir, destinationDir);
                    Directory.Delete(sourceDir, true);
                }
                else
                {
                    if (Directory.Exists(destinationDir))
                    {
                        Directory.Delete(sourceDir, true);
                    }
                    Directory.Move(sourceDir, destinationDir);
                }
            }
            else
            {
                if (merge)
                {
                    MergeDirectories(sourceDir, destinationDir);
                }
                else
                {
                    CopyDirectory(sourceDir, destinationDir);
                }
                // Across drive roots the source is deleted after copying or merging; CopyDirectory
                // skips files already in the target, so those keep the target's version.
                Directory.Delete(sourceDir, true);
            }
        }

        private static string GetDriveLetter(string path)
        {
            // Example: "D:\Data\Files" gives "D:", a UNC path gives its "\\server\share" root, and
            // a relative path gives an empty string because it has no root.
            return Path.GetPathRoot(path)?.TrimEnd('\\') ?? string.Empty;
        }

        private static void CopyDirectory(string source, string target)
        {
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                // Target paths are built by replacing the source text in each path; for example,
                // with source C:\Old and target D:\New, C:\Old\a\b.txt maps to D:\New\a\b.txt.
                Directory.CreateDirectory(directory.Replace(source, target));
            }

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var targetFilePath = file.Replace(source, target);
                // CreateDirectory does nothing for a folder that already exists, so calling it
                // once per file only creates what is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath) ?? string.Empty);
                // A file that already exists in the target is kept and not overwritten.
                if (!File.Exists(targetFilePath))
                {
                    File.Copy(file, targetFilePath);
                }
            }
        }

        private static void MergeDirectories(string source, string destination)
        {
            foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(directory.Replace(source, destination));
            }

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var targetFilePath = file.Replace(source, destination);
                Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath) ?? string.Empty);
                // On a clash, the copy with the later UTC write time wins: a source file written
                // at 10:00 replaces a target written at 09:00, while a newer target is kept and
                // the source copy stays behind.
                if (File.Exists(targetFilePath))
                {
                    var sourceInfo = new FileInfo(file);
                    var targetInfo = new FileInfo(targetFilePath);
                    if (sourceInfo.LastWriteTimeUtc > targetInfo.LastWriteTimeUtc)
                    {
                        File.Copy(file, targetFilePath, true);
                    }
                }
                else
                {
                    // Files with no clash are moved rather than copied, so they leave the source
                    // tree.
                    File.Move(file, targetFilePath);
                }
            }
        }

        private static void RestartService()
        {
            try
            {
                // The service is found by name among the installed services, and the using block
                // disposes its controller once the restart is done.
                using (var serviceController = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "LSGoCurrentClientService"))
                {
                    if (serviceController == null)
                    {
                        // Service is not installed
                        return;
                    }

                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        // Service is installed but not running
                        return;
                    }

                    // Each wait allows up to 30 seconds; a timeout throws, and the catch below
                    // reports it as a failed restart.
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("The client service could not be restarted automatically to apply the new settings. Please restart the service manually to ensure " +
                    "the changes take effect.\r\nError message: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void Logout(object sender, RoutedEventArgs e)
        {
            // Every server known to the servers cache is logged out, whether or not it was logged
            // in, and then the button is disabled.
            foreach (var s in WizardService.Instance.ServersCache.ServersDataService.ServerInstancesData)
            {
                WizardService.Instance.ServersAuthCacheService.Logout(s.Guid);
            }
            LogoutButton.IsEnabled = false;
        }

        private async void ClearFileStorage(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the cleanup runs on a thread-pool task, which keeps
            // the UI responsive and blocks a second click until the task finishes.
            ClearFileStorageButton.IsEnabled = false;
            await Task.Run(() =>
            {
                PackageCleanup.FileCleanUp(WizardService.Instance.PackageRegistry, true,
                    WizardService.Instance.ClientSettings.Data.FileStorageDirectory, WizardService.Instance.ClientSettings.Data.FileCleanupIntervalDays);
            });
            ClearFileStorageButton.IsEnabled = true;
        }

        private void DebugPackage(object sender, RoutedEventArgs e)
        {
            DebugPackageService.DebugPackage();
        }

        private void SubmitPackage(object sender, RoutedEventArgs e)
        {
            DebugPackageService.Instance.SubmitReport();
        }

        private void CheckServiceHealth(object sender, RoutedEventArgs e)
        {
            try
            {
                var serviceController = ServiceController.GetServices()
                    .FirstOrDefault(s => s.ServiceName == "LSGoCurrentClientService");

                if (serviceController == null)
                {
                    MessageBox.Show("The service is not installed.", "Client Service Health", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The log-on account is read through WMI, because ServiceController does not
                // expose it.
                var logonUser = GetServiceLogOnUser("LSGoCurrentClientService");

                MessageBox.Show(
                    $"Service '{"LSGoCurrentClientService"}' is installed and is currently {serviceController.Status}.\n" +
                    "Running user '" + logonUser + "'",
                    "Client Service Health",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Errors from the service lookup or the WMI query are shown in a dialog instead of
                // leaving the click handler.
                MessageBox.Show(
                    $"An error occurred while checking the service health:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static string GetServiceLogOnUser(string serviceName)
        {
            using var searcher =
                new ManagementObjectSearcher("SELECT StartName FROM Win32_Service WHERE Name = '" + serviceName + "'");

            foreach (var o in searcher.Get())
            {
                // The first matching row decides the result: a null StartName gives null, and no
                // matching row gives "Unknown".
                return o["StartName"]?.ToString();
            }

            return "Unknown";
        }

        private void TroubleshootingLink_OnClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is set so the link opens in the default browser; on .NET Core and
            // later it defaults to false, and Process.Start could not open a URL without it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(@"https://help.example/docs/troubleshooting.html")
            { UseShellExecute = true });
        }
    }
}

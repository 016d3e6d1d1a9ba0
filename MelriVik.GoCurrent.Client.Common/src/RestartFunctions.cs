/*
 * Arranges for work to resume after a reboot by writing RunOnce registry entries and then
 * restarting Windows. SetInstallInstructionRestart saves the instruction as JSON to a randomly
 * named file under the client Temp folder. It then registers the current executable to run with
 * that file at next logon, and only after that calls shutdown.
 */
using System;
using System.IO;
using System.Reflection;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.AppData;
using Microsoft.Win32;

namespace MelriVik.GoCurrent.Client.Common
{
    public static class RestartFunctions
    {
        public const string ContinueFromBefore = "ContinueFromBefore";

        public static void SetWizardStartupSettingsInRegistry(string exePath, string installInstructionPath)
        {
            // Both paths are quoted so that spaces survive. The entry runs once from the current
            // user's RunOnce key, and nothing is written if the key cannot be opened.
            var startupEntry = $@"""{exePath}"" -InstallInstruction ""{installInstructionPath}"" ";

            using (var rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
            {
                rk?.SetValue("UpdateService", startupEntry, RegistryValueKind.String);
            }
        }

        public static void SetPowerShellStartupSettingsInRegistry(string pathToScriptToRun, string arguments)
        {
            string powerShellPath = @"%systemroot%\system32\windowspowershell\v1.0\powershell.exe";
            string command = @"-ExecutionPolicy Bypass -File """ + pathToScriptToRun + @""" " + arguments;

            string startupEntry = powerShellPath + " " + command;

            using (var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true))
            {
                // Stored as an expandable string so that %systemroot% in the PowerShell path is
                // resolved when the entry runs.
                rk?.SetValue("GoCurrentPS", startupEntry, RegistryValueKind.ExpandString);
            }
        }

        public static void RestartSystem()
        {
            // Starts shutdown.exe with -r and no window, without waiting for it to finish.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "-r") { UseShellExecute = false, CreateNoWindow = true });
        }

        public static void SetInstallInstructionRestart(InstallInstruction installInstruction)
        {
            string installInstructionString = JsonData<InstallInstruction>.SerializeToString(installInstruction);

            string filePath = Path.Combine(ClientConstants.DefaultClientDirectory, "Temp", Path.GetRandomFileName());

            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            File.WriteAllText(filePath, installInstructionString);

            SetWizardStartupSettingsInRegistry(Assembly.GetEntryAssembly().Location, filePath);

            RestartSystem();
        }
    }
}

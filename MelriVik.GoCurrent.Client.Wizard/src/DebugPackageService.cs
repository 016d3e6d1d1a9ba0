/*
 * Builds a support zip of diagnostics for the client. DebugPackage makes a random folder under the
 * temp path's SupportPackage folder, writes text reports into it (today's Application event log
 * warnings and errors, the client service's status, machine and user environment variables, JSON
 * files that fail to load), copies parts of the client directory, zips the folder to the target
 * file and deletes the folder in a finally block. The parameterless overload asks for the target
 * with a save dialog; SubmitReport builds the package in its own temp folder, uploads it to the
 * support URL from the client settings and opens the returned report page. The event log and
 * environment writers log their own errors and the service writer records them in its file, while
 * the JSON report and copy steps let exceptions escape, aborting the package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.FileRegistry;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Rest;
using MelriVik.GoCurrent.Common.Servers.Models;
using Microsoft.Win32;
using FileParameter = MelriVik.UpdateService.Common.Rest.FileParameter;

namespace MelriVik.GoCurrent.Client.Wizard;

public class DebugPackageService
{
    /// <summary>
    /// Used for SubmitReport, the only instance member; the rest are static.
    /// </summary>
    public static DebugPackageService Instance { get; set; } = new DebugPackageService();

    public static void DebugPackage()
    {
        var saveFileDialog = new SaveFileDialog
        {
            Filter = @"Zip Files|*.zip",
            Title = @"Save support package",
            FileName = $@"UpdateService-{DateTime.Now:yyyy-MM-dd}"
        };

        var showDialog = saveFileDialog.ShowDialog();
        // ShowDialog returns a nullable bool; null or false means the user cancelled, so nothing
        // is built.
        if (!showDialog.GetValueOrDefault())
            return;

        DebugPackage(saveFileDialog.FileName);
    }

    public static void DebugPackage(string fileName)
    {
        // An existing file is removed first because ZipFile.CreateFromDirectory throws when the
        // destination already exists.
        if (File.Exists(fileName))
            File.Delete(fileName);

        // A directory with the target's name cannot be replaced, so the call returns without
        // building anything.
        if (Directory.Exists(fileName)) return;

        // A random folder name keeps separate runs from writing into the same working folder.
        var tempPath = Path.Combine(Path.GetTempPath(), "SupportPackage", Path.GetRandomFileName());
        Directory.CreateDirectory(tempPath);
        
        try
        {
            CreateEventViewerFile(tempPath);
            CreateClientServiceAvailabilityFile(tempPath);
            CreateEnvironmentVariablesFile(tempPath);
            CreateInvalidJsonReport(tempPath);
            // The report files are written first; their names differ from the copied Installed,
            // Log and JSON entries, so the copies, which do not overwrite, do not collide with
            // them.
            CopyFilesDirectories(WizardService.Instance.ClientDirectory, tempPath);

            // Only the folder's contents go into the zip, not the folder itself, as the
            // base-directory flag defaults to false.
            ZipFile.CreateFromDirectory(tempPath, fileName);
        }
        finally
        {
            // Runs whether packaging succeeded or threw; an exception still reaches the caller
            // after the cleanup.
            Directory.Delete(tempPath, true);
        }
    }

    public void SubmitReport()
    {
        // The timestamped name serves both as the zip's file name on disk and as the file name
        // sent with the upload.
        var autoReportName = $"LSUSAutoSupport_{DateTime.Now:yyyyMMdd_HHmmss}.zip";

        // A separate temp folder holds only the finished zip, since DebugPackage removes its own
        // working folder; this finally block then removes the zip.
        var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var zip = Path.Combine(tempPath, autoReportName);
        Directory.CreateDirectory(tempPath);

        var reportUri = WizardService.Instance.ClientSettings.Data.UpdateServiceSupportUrl;
        try
        {
            DebugPackage(zip);

            using var connectionBucket = WizardService.Instance.PackageEngine.ServersCache.NewConnectionBucket();
            // A server entry with an empty Guid and the support URL is built only to obtain an
            // HTTP client aimed at that URL.
            var server = new ServerInstance
            {
                Guid = Guid.Empty,
                Url = reportUri
            };
            var httpClient = connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(server);
            var client = new RestClient(httpClient.BaseAddress.ToString(), httpClient);

            // The StreamReader is used only for its underlying file stream, which is sent as raw
            // zip bytes.
            using (Stream debugFile = new StreamReader(zip).BaseStream)
            {
                // Result blocks the calling thread until the upload finishes, and a failure
                // surfaces wrapped in an AggregateException; the new token never cancels.
                Guid response = client.CreateReportFromFileAsync(new FileParameter(debugFile, autoReportName), new CancellationToken()).Result;
                debugFile.Close();
                // The Guid returned by the upload forms the report page path, opened through the
                // shell so the system's default handler, such as the browser, shows it.
                Process.Start(new ProcessStartInfo($"{reportUri}/report/{response}") { UseShellExecute = true });
            }
        }
        finally
        {
            Directory.Delete(tempPath, true);
        }
    }

    /// <summary>
    /// Writes machine and user variables to two files, one line each, the name left-aligned in 40
    /// characters: PATH is followed by 36 spaces, then " =", a tab and the value. A failure is
    /// logged, and any file already written stays.
    /// </summary>
    private static void CreateEnvironmentVariablesFile(string path)
    {
        try
        {
            var stringBuilder = new StringBuilder();

            // First, system variables
            foreach (string variableName in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine).Keys)
            {
                string value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.Machine);
                stringBuilder.AppendLine($"{variableName,-40} =\t{value}");
            }

            File.WriteAllText(Path.Combine(path, "SystemEnvironmentVariables.txt"), stringBuilder.ToString());

            stringBuilder.Clear();

            // Second, user variables
            foreach (string variableName in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User).Keys)
            {
                string value = Environment.GetEnvironmentVariable(variableName, EnvironmentVariableTarget.User);
                stringBuilder.AppendLine($"{variableName,-40} =\t{value}");
            }

            File.WriteAllText(Path.Combine(path, "UserEnvironmentVariables.txt"), stringBuilder.ToString());
        }
        catch (Exception e)
        {
            Log.Instance.Error(e);
        }
    }

    /// <summary>
    /// Scans the whole Application log and keeps only warnings and errors whose time falls on
    /// today's calendar date; a failure is logged and no file is written.
    /// </summary>
    private static void CreateEventViewerFile(string path)
    {
        var today = DateTime.Now.Date;
        try
        {
            // Create an EventLog object for the Application log
            using var eventLog = new EventLog("Application");
            var stringBuilder = new StringBuilder();

            // Retrieve the entries from the Application log and filter for today's date
            foreach (EventLogEntry entry in eventLog.Entries)
            {
                if (entry.EntryType is EventLogEntryType.Warning or EventLogEntryType.Error)
                {
                    if (entry.TimeGenerated.Date == today)
                    {
                        stringBuilder.AppendLine("------------------------------------");
                        stringBuilder.AppendLine("Source: " + entry.Source);
                        stringBuilder.AppendLine($"Type: {entry.EntryType}");
                        stringBuilder.AppendLine($"Time: {entry.TimeGenerated}");
                        stringBuilder.AppendLine("Message: " + entry.Message);
                        stringBuilder.AppendLine();
                    }
                }
            }

            File.WriteAllText(Path.Combine(path, "EventViewerLogs.txt"), stringBuilder.ToString());
        }
        catch (Exception e)
        {
            Log.Instance.Error(e);
        }
    }


    /// <summary>
    /// Scans the Installed and FileLists folders under the client directory, including subfolders,
    /// and writes one section per folder: a missing folder gets a single line, otherwise either the
    /// failing paths between dashed rules or a line saying none were found.
    /// </summary>
    public static void CreateInvalidJsonReport(string path)
    {
        StringBuilder report = new StringBuilder();
        report.AppendLine("Invalid JSON Files Report");
        report.AppendLine("====================================");

        string[] directories =
        [
            Path.Combine(WizardService.Instance.ClientDirectory, "Installed"),
            Path.Combine(WizardService.Instance.ClientDirectory, "FileLists")
        ];

        // Check each directory and validate JSON files
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                report.AppendLine("Directory not found: " + directory);
                continue;
            }

            // Get all JSON files from the directory (and subdirectories)
            var jsonFiles = Directory.GetFiles(directory, "*.json", SearchOption.AllDirectories);

            // ToList runs the validation once; the deferred query would otherwise parse every file
            // again for the foreach after Any.
            var invalidJsonFiles = GetInstalledPackagesWithJsonErrors(jsonFiles).ToList();

            // Check for invalid JSON files
            if (invalidJsonFiles.Any())
            {
                report.AppendLine("Found invalid JSON files in directory: " + directory);
                report.AppendLine(new string('-', 40));
                foreach (var filePath in invalidJsonFiles)
                {
                    report.AppendLine("Invalid JSON: " + filePath.FullPath);
                }
                report.AppendLine(new string('-', 40));
            }
            else
            {
                report.AppendLine("No invalid JSON files found in directory: " + directory);
            }
        }

        // Save the report to a file
        File.WriteAllText(Path.Combine(path, "InvalidJsonReport.txt"), report.ToString());
    }

    /// <summary>
    /// Lazy: each file is parsed only when the sequence is enumerated, and only failing paths are
    /// wrapped, carrying just the full path.
    /// </summary>
    private static IEnumerable<FileNameInfo> GetInstalledPackagesWithJsonErrors(IEnumerable<string> jsonFiles)
    {
        return jsonFiles.Where(filePath => !IsJsonValid(filePath))
            .Select(filePath => new FileNameInfo
            {
                FullPath = filePath
            });
    }

    /// <summary>
    /// A file counts as valid only when JsonData loads it without throwing and its Data is not
    /// null; any exception gives false.
    /// </summary>
    public static bool IsJsonValid(string filePath)
    {
        try
        {
            var jsonData = new JsonData<object>(filePath, false);
            return jsonData?.Data != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors are written into the report itself, so the file is still produced unless writing it
    /// fails.
    /// </summary>
    private static void CreateClientServiceAvailabilityFile(string path)
    {
        var stringBuilder = new StringBuilder();

        try
        {
            // Check if the service is installed
            var services = ServiceController.GetServices();
            // The service is found by exact, case-sensitive name among all installed services.
            var service = services.FirstOrDefault(s => s.ServiceName == "LSGoCurrentClientService");

            if (service != null)
            {
                stringBuilder.AppendLine($"Service Name: {service.ServiceName}");
                stringBuilder.AppendLine($"Display Name: {service.DisplayName}");
                stringBuilder.AppendLine($"Status: {service.Status}");

                // Get the logon user (runs as)
                string runningUser = GetServiceLogOnUser("LSGoCurrentClientService");
                stringBuilder.AppendLine($"Running User: {runningUser}");
            }
            else
            {
                stringBuilder.AppendLine("Service Name: LSGoCurrentClientService not installed");
            }
        }
        catch (Exception ex)
        {
            stringBuilder.AppendLine("Error: " + ex.Message);
        }

        File.WriteAllText(Path.Combine(path, "ClientServiceAvailability.txt"), stringBuilder.ToString());
    }

    // Gets the logon user for the service using WMI
    private static string GetServiceLogOnUser(string serviceName)
    {
        // The name is escaped for a WQL string literal, backslash before quote, so the quote's
        // added backslash is not doubled. The first matching row's StartName is returned, null
        // when that property is null, and "Unknown" when no service matches.
        using var searcher = new ManagementObjectSearcher("SELECT StartName FROM Win32_Service WHERE Name = '" + serviceName.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
        foreach (ManagementObject queryObj in searcher.Get())
        {
            return queryObj["StartName"]?.ToString();
        }
        return "Unknown";
    }


    /// <summary>
    /// Copies the Installed tree, recent log files and three JSON files, each skipped when missing.
    /// File.Copy here does not overwrite, which works because the target is a fresh temp folder.
    /// </summary>
    private static void CopyFilesDirectories(string from, string to)
    {
        // Step 1 - Copy InstalledPackages
        CopyDirectory(Path.Combine(from, "Installed"), Path.Combine(to, "Installed"));

        // Step 2 - Logs
        CopyRecentTxtFiles(Path.Combine(from, "Log"), Path.Combine(to, "Log"));

        // Step 3 - ClientData.json
        var clientData = Path.Combine(from, "ClientData.json");
        if (File.Exists(clientData))
        {
            var destClientData = Path.Combine(to, "ClientData.json");
            File.Copy(clientData, destClientData);
        }

        // Step 3.1 - Servers.json
        var serversFile = Path.Combine(from, "Servers.json");
        if (File.Exists(serversFile))
        {
            var destServersFile = Path.Combine(to, "Servers.json");
            File.Copy(serversFile, destServersFile);
        }


        // Step 4 - ClientSettings.json
        var clientSettings = Path.Combine(from, "ClientSettings.json");
        if (!File.Exists(clientSettings))
            return;

        var destClientSettings = Path.Combine(to, "ClientSettings.json");
        File.Copy(clientSettings, destClientSettings);
    }

    /// <summary>
    /// Recursive copy that overwrites existing files; a missing source folder copies nothing and
    /// creates no target.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        var sourceDirInfo = new DirectoryInfo(sourceDir);
        var targetDirInfo = new DirectoryInfo(targetDir);

        if (!sourceDirInfo.Exists)
            return;

        if (!targetDirInfo.Exists)
            targetDirInfo.Create();

        var fileInfos = sourceDirInfo.GetFiles();
        foreach (var fileInfo in fileInfos)
        {
            var destFileName = Path.Combine(targetDirInfo.FullName, fileInfo.Name);
            fileInfo.CopyTo(destFileName, true);
        }

        var directories = sourceDirInfo.GetDirectories();
        foreach (var directoryInfo in directories)
        {
            var subTargetDir = Path.Combine(targetDirInfo.FullName, directoryInfo.Name);
            CopyDirectory(directoryInfo.FullName, subTargetDir);
        }
    }

    /// <summary>
    /// Copies top-level .txt files, newest first, taking each file written in the last 48 hours and
    /// topping up with older files until 50 are chosen. With 60 recent and 20 older files all 60
    /// recent ones go and no older ones; with 10 recent and 70 older, the 10 and the 40 newest
    /// older files go, 50 in all.
    /// </summary>
    public static void CopyRecentTxtFiles(string sourceDir, string destinationDir)
    {
        if (!Directory.Exists(sourceDir))
            return;

        Directory.CreateDirectory(destinationDir);

        var files = Directory.GetFiles(sourceDir, "*.txt")
            .OrderByDescending(f => new FileInfo(f).LastWriteTime);

        // Measured from the current moment, so this is 48 hours back, not two calendar days.
        var twoDaysAgo = DateTime.Now.AddDays(-2);
        var listOfFilesToCopy = new List<string>();
        foreach (var file in files)
        {
            var fileInfo = new FileInfo(file);
            if (fileInfo.LastWriteTime >= twoDaysAgo || listOfFilesToCopy.Count < 50)
            {
                listOfFilesToCopy.Add(file);
            }
        }

        // Copy the files
        foreach (var file in listOfFilesToCopy)
        {
            var fileName = Path.GetFileName(file);
            var destFile = Path.Combine(destinationDir, fileName);
            File.Copy(file, destFile, true);
        }
    }
}

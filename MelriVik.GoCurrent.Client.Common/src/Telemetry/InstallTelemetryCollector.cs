/*
 * Builds one telemetry record for an install run and delivers it to a package source. The
 * constructor fills in client, user and package details and the start time, AddExecutionReport
 * appends one entry per executed command, and SendWithFallback stamps the end time and sends the
 * record. If sending fails, the record is written as JSON to a Telemetry folder under the client
 * directory. SendFromDisk later reads each saved file, deletes it and sends it again through the
 * same fallback, so a record that still fails is written back to disk. Send posts the record
 * without an end time and without the disk fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using InstallTelemetry = MelriVik.GoCurrent.Common.Messages.InstallTelemetry;
using InstallTelemetryExecution = MelriVik.GoCurrent.Common.Messages.InstallTelemetryExecution;
using InstallTelemetryPackage = MelriVik.GoCurrent.Common.Messages.InstallTelemetryPackage;

namespace MelriVik.GoCurrent.Client.Common.Telemetry
{
    public class InstallTelemetryCollector
    {
        public InstallTelemetry Telemetry { get; }

        /// <summary>
        /// The package contexts are read once here into a list, so later changes to them are not
        /// reflected. Phase times not yet reached start as DateTime.MinValue, and User is the name
        /// of the current Windows identity.
        /// </summary>
        public InstallTelemetryCollector(Guid clientGuid, IEnumerable<PackageContext> packageContexts, bool restartRequired)
        {
            Telemetry = new InstallTelemetry
                        {
                            ServerOrigin   = null,
                            ClientGuid     = clientGuid,
                            ClientVersion  = Headers.CurrentVersion.ToString(),
                            Start          = DateTime.UtcNow,
                            End            = DateTime.MinValue,
                            DownloadStart  = DateTime.MinValue,
                            DownloadEnd    = DateTime.MinValue,
                            InstallStart   = DateTime.MinValue,
                            InstallEnd     = DateTime.MinValue,
                            Guid           = Guid.NewGuid(),
                            User           = WindowsIdentity.GetCurrent().Name,
                            ClientType     = string.Empty,
                            ComponentType  = ComponentType.Value,
                            RestartRequired = restartRequired,
                            Packages = packageContexts.Select(p => new InstallTelemetryPackage
                                                                   {
                                                                       Command         = p.Cache.CommandType.ToString(),
                                                                       Hash            = p.Package.Hash,
                                                                       InstanceName    = p.Package.InstanceName,
                                                                       PackageId       = p.Package.Id,
                                                                       PackageVersion  = p.Package.Version,
                                                                       Parameters      = p.Parameters,
                                                                       Selected        = p.Package.Selected,
                                                                       PreviousVersion = p.Cache.PreviousVersion
                                                                   }).ToList()
                        };
        }

        /// <summary>
        /// The log lines are joined with newlines, so report.Log must not be null, because
        /// string.Join throws on a null sequence.
        /// </summary>
        public void AddExecutionReport(OperationReport report, bool restartRequired)
        {
            string log = string.Join(Environment.NewLine, report.Log);
            var    eventList = new List<string>();
            // Each event log entry becomes a four-line block with its time as UTC in round-trip
            // format. A null entry list yields an empty EventLogs string.
            report.EventLogsEntries?.ForEach(eventLog =>
                                             {
                                                 eventList.Add(
                                                               $"Time: {eventLog.TimeGenerated.ToUniversalTime():o}\n" +
                                                               $"Source: {eventLog.Source}\n" +
                                                               $"Type: {eventLog.EntryType}\n" +
                                                               $"Message: {eventLog.Message} ");
                                             });

            Telemetry.Executions.Add(new InstallTelemetryExecution
                                     {
                                         PackageId           = report.PackageContext.Package.Id,
                                         Command             = report.Command.ToString(),
                                         Start               = report.Start,
                                         End                 = report.End,
                                         Error               = report.IsError,
                                         ErrorMessage        = report.Error?.Message,
                                         ErrorStackTrace     = report.Error?.StackTrace,
                                         ErrorScriptStackTrace = report.Error?.ScriptStackTrace,
                                         InstanceName        = report.PackageContext.Package.InstanceName,
                                         Log                 = log,
                                         RestartRequired     = restartRequired,
                                         EventLogs           = string.Join("===SEPARATOR===", eventList)
                                     });
        }

        public void SendWithFallback(IPackageSourceContract packageSource, string clientDirectory)
        {
            // End is set only on this path. Send leaves it at DateTime.MinValue.
            Telemetry.End = DateTime.UtcNow;
            SendCompleteWithFallback(Telemetry, packageSource, clientDirectory);
        }

        /// <summary>
        /// Static so that records loaded from disk go through the same send-or-save path. A send
        /// failure is logged and then saved, not thrown.
        /// </summary>
        public static void SendCompleteWithFallback(InstallTelemetry installTelemetry, IPackageSourceContract packageSource, string clientDirectory)
        {
            try
            {
                packageSource.SendInstallTelemetry(installTelemetry);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                SaveToDisk(installTelemetry, clientDirectory);
            }
        }

        /// <summary>
        /// The file is named after the record's GUID, so saving the same record again overwrites
        /// its earlier file. Failures here are logged and swallowed, so the record is lost if the
        /// write fails.
        /// </summary>
        private static void SaveToDisk(InstallTelemetry installTelemetry, string clientDirectory)
        {
            try
            {
                string dir = Path.Combine(clientDirectory, "Telemetry");
                JsonData<InstallTelemetry>.SerializeToFile(installTelemetry, Path.Combine(dir, $"{installTelemetry.Guid}.json"), true);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Error while saving telemetry to disk.");
            }
        }

        public static void SendFromDisk(IPackageSourceContract packageSource, string clientDirectory)
        {
            var directory = Path.Combine(clientDirectory, "Telemetry");

            // A missing Telemetry folder means nothing was saved, so there is nothing to resend.
            if (!Directory.Exists(directory))
                return;

            var files = Directory.EnumerateFiles(directory, "*.json");

            foreach (string file in files)
            {
                try
                {
                    // The file is deleted before sending, and a failed send writes the record back
                    // under the same GUID name. If reading or deleting throws, the file stays on
                    // disk and the loop goes on to the next file.
                    var installTelemetry = JsonData<InstallTelemetry>.DeserializeFromFile(file, false, false);
                    File.Delete(file);
                    SendCompleteWithFallback(installTelemetry, packageSource, clientDirectory);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Error reading or deleting file on disk.");
                }
            }
        }

        /// <summary>
        /// Sends the record as it stands, and a failure is only logged.
        /// </summary>
        public void Send(IPackageSourceContract packageSource)
        {
            try
            {
                packageSource.SendInstallTelemetry(Telemetry);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }
    }
}

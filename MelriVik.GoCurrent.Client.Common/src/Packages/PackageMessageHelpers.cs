/*
 * Static helpers that summarise package operations for the client. They merge operation reports so
 * each package appears once, detect and raise report errors, and pick a title and message for the
 * outcome. They also classify an install instruction as install, update or remove, and check its
 * package manifests for Windows Update sensitivity. The report helpers accept a null sequence and
 * treat it as empty.
 */
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Models;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public static class PackageMessageHelpers
    {
        /// <summary>
        /// Returns one report per package id, keeping only reports that are errors or carry
        /// messages; a null input gives an empty list. The first matching report for an id is kept
        /// as the same object, so merging later reports into it changes that input report.
        /// </summary>
        public static IList<OperationReport> GetReportsWithMessageOrErrors(
            this IEnumerable<OperationReport> originalReports)
        {
            if (originalReports == null)
            {
                return new List<OperationReport>();
            }

            List<OperationReport> reports = new List<OperationReport>();

            foreach (OperationReport report in originalReports)
            {
                // A report is dropped unless it is an error or has at least one message; a null
                // message list counts as none.
                if (!report.IsError && !(report.PsMessages?.Count > 0))
                    continue;

                var searchId = report.PackageContext.Package.Id;
                // Later reports for the same id are merged into the first kept report instead of
                // being added. For example, A(error, no messages) followed by A(two messages)
                // yields one A that holds those two messages.
                var rep = reports.FirstOrDefault(x => x.PackageContext.Package.Id == searchId);
                if (rep == null)
                {
                    reports.Add(report);
                    continue;
                }

                // The kept report may have had no message list; create one so the merged messages
                // have somewhere to go.
                rep.PsMessages ??= new();
                if (report.PsMessages?.Count > 0)
                    rep.PsMessages?.AddRange(report.PsMessages);

                // The list is re-sorted after every merge, so messages stay ordered by descending
                // Type.
                rep.PsMessages = rep.PsMessages.OrderByDescending(x => x.Type).ToList();
            }

            return reports;
        }

        /// <summary>
        /// A null sequence gives false rather than throwing.
        /// </summary>
        public static bool AnyErrorsInReports(IEnumerable<OperationReport> reports) => 
            reports?.Any(x => x.IsError) == true;

        public static void InstallationLabels(CommandType commandType, bool hasError, out string title, out string message)
        {
            // Install wording is the default, so command types without a case below keep it.
            title = "Install Completed";
            message = "Installation was successful.";

            if (hasError)
            {
                title = "Install Failed";
                message = "Installation was unsuccessful.";

                // On failure, only Update, Remove and Cancel replace the install failure text.
                switch (commandType)
                {
                    case CommandType.Update:
                        title = "Update Failed";
                        message = "Update was unsuccessful.";
                        break;

                    case CommandType.Remove:
                        title = "Removal Failed";
                        message = "Removal was unsuccessful.";
                        break;

                    case CommandType.Cancel:
                        title = "Cancellation Failed";
                        message = "Cancel was unsuccessful.";
                        break;
                }

                return;
            }

            switch (commandType)
            {
                case CommandType.Update:
                    title = "Update Complete";
                    message = "Update was successful.";
                    break;

                case CommandType.Remove:
                    title = "Removal Complete";
                    message = "Removal was successful.";
                    break;

                case CommandType.Cancel:
                    title = "Cancellation Complete";
                    message = "Cancel was successful.";
                    break;
            }
        }

        public static CommandType GetBaseCommandType(this InstallInstruction installInstruction)
        {
            // The instruction counts as a pure removal when it installs nothing but removes at
            // least one instance or package; null lists count as empty.
            if ((installInstruction.Install?.Count ?? 0) == 0 &&
                ((installInstruction.RemoveInstances?.Count ?? 0) > 0 || (installInstruction.RemovePackages?.Count ?? 0) > 0))
            {
                return CommandType.Remove;
            }

            // Any selected package without an instance name that is being installed makes the
            // whole command an install.
            if (installInstruction.Cache.PackageWithAction.Any(p => p.Package.Selected && string.IsNullOrEmpty(p.Package.InstanceName) && p.Cache.CommandType == CommandType.Install))
            {
                return CommandType.Install;
            }


            var installInstances = installInstruction.Cache.PackageWithAction.Where(p => p.Package.Selected && !string.IsNullOrEmpty(p.Package.InstanceName)).GroupBy(p => p.Package.InstanceName);

            CommandType result = CommandType.Install;
            foreach (var instanceGroup in installInstances)
            {
                var instanceName = instanceGroup.Key;

                // If every package of this instance, selected or not, is being installed, the
                // instance is new and the result is Install at once.
                if (installInstruction.Cache.PackageWithAction.Where(p => p.Package.InstanceName == instanceName).All(p => p.Cache.CommandType == CommandType.Install))
                {
                    return CommandType.Install;
                }

                // Getting here means some package of the instance has a non-Install command, so
                // the result becomes Update unless a later check returns first.
                if (installInstruction.Cache.PackageWithAction.Where(p => p.Package.InstanceName == instanceName).Any(p => p.Cache.CommandType != CommandType.Install))
                {
                    result = CommandType.Update;
                }
            }

            // When nothing is selected, any pending update makes the command an Update.
            if (installInstruction.Cache.PackageWithAction.All(p => !p.Package.Selected))
            {
                if (installInstruction.Cache.PackageWithAction.Any(p => p.Cache.CommandType == CommandType.Update))
                {
                    return CommandType.Update;
                }
            }
            
            if (installInstruction.Cache.PackageWithAction.Where(p => p.Package.Selected).Any(p => p.Cache.CommandType == CommandType.Update))
            {
                return CommandType.Update;
            }

            return result;
        }

        public static bool CheckIfWindowsUpdateSensitive(InstallInstruction installInstruction)
        {
            // Only packages that have a cache contribute their manifest to the sensitivity check.
            return WindowsUpdatesSensitivity.CheckIfWindowsUpdateSensitive(installInstruction.Cache.PackageWithAction.Where(p => p.Cache != null).Select(p => p.Cache.Manifest));
        }

        public static void ThrowIfError(this IList<OperationReport> reports)
        {
            // Only the first errored report is raised; a null or error-free list returns without
            // throwing.
            var erroredReport = reports?.FirstOrDefault(r => r.IsError);
            if (erroredReport != null)
            {
                throw new InstallPackageException($"Error occurred while executing package \"{erroredReport.PackageContext.Package.Id}\" in \"{erroredReport.Command}\" phase (ID: {erroredReport.TelemetryGuid}): {erroredReport.Error?.Message}",
                    erroredReport.TelemetryGuid,
                    erroredReport.PackageContext.Package.Id,
                    erroredReport.PackageContext.Package.Version,
                    erroredReport.Error?.Message,
                    erroredReport.Error?.ScriptStackTrace,
                    erroredReport.Command.ToString(),
                    erroredReport.RestartRequired);
            }
        }
    }
}

/*
 * Runs one package command as a PowerShell function inside this process and turns the outcome into
 * an OperationReport. Execute moves the work onto a worker thread and passes it to Run. Run reads
 * the command's entry from the manifest, and RunCommand loads the named script into a fresh
 * runspace and calls the function. AttachStreams copies the PowerShell streams into the report log
 * and into PackageProgress events. Stop can arrive on another thread through the cancellation
 * token, so it and RunCommand share the volatile _powerShell and _stopped fields. Errors raised
 * while reading the manifest or running the command are caught in Run and stored in the report's
 * Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// Runs one command of a package in this process: the PowerShell function that the package's
    /// manifest names for the command ("Script.psm1:Function" or "Script.ps1:Function", relative to
    /// the extracted package), given the install context as "Context" and a PackageLinkObject as
    /// "Linker".
    /// </summary>
    public class PackageAgent : IPackageAgentHandler
    {
        /// <summary>
        /// The PowerShell instance of the command now running. RunCommand sets it, and Stop reads
        /// it from the thread that fired the cancellation callback.
        /// </summary>
        private volatile PowerShell _powerShell;
        /// <summary>
        /// Set by Stop. RunCommand checks it right after setting _powerShell, so a stop that came
        /// before that instance existed still ends the command.
        /// </summary>
        private volatile bool _stopped;

        public event PackageEvents.PackageProgressHandler PackageProgress;

        /// <summary>
        /// Returns a report even when the command fails, because Run puts failures into the report.
        /// Faults reach the task only from code outside Run's try.
        /// </summary>
        public Task<OperationReport> Execute(PackageContext packageContext, CommandType commandType, AgentPayload payload, CancellationToken cancellationToken = default)
        {
            return Task.Run(() =>
            {
                // If the token is already cancelled, Register calls Stop at once, before Run
                // starts. RunCommand then throws PipelineStoppedException, and the report carries
                // that as its error. The registration is disposed when Run returns, so a later
                // cancel no longer calls Stop.
                using (cancellationToken.Register(Stop))
                {
                    return Run(packageContext, commandType, payload);
                }
            });
        }

        /// <summary>
        /// Stops the running command; the report then carries the stop as its error.
        /// </summary>
        public void Stop()
        {
            // The flag is set before _powerShell is read. This covers the window in which
            // RunCommand has not yet set the instance: RunCommand's check of _stopped catches that
            // case.
            _stopped = true;
            // Null until RunCommand sets it. Stopping a running Invoke makes Invoke throw
            // PipelineStoppedException, and Run records that exception.
            _powerShell?.Stop();
        }

        /// <summary>
        /// Script failures go into the report, never out of the task: the report is what the parent
        /// waits for.
        /// </summary>
        private OperationReport Run(PackageContext packageContext, CommandType commandType, AgentPayload payload)
        {
            var report = new OperationReport
            {
                PackageContext = packageContext,
                Command = commandType,
                Start = DateTime.UtcNow,
                TelemetryGuid = Guid.NewGuid(),
                PsMessages = new List<PackageMessage>()
            };
            // Package message types map to log levels: Error stays Error, Warning stays Warning,
            // and every other type is logged as Informational.
            var linker = new PackageLinkObject
            {
                LogAction = (type, message) => WriteLog(report, type == PackageMessageType.Error ? LogLevel.Error : type == PackageMessageType.Warning ? LogLevel.Warning : LogLevel.Informational, message)
            };

            try
            {
                var command = GetCommand(packageContext, commandType);
                // A manifest without an entry for this command is not a failure. The report gets
                // no Error, only a debug line in its log.
                if (command == null)
                {
                    WriteLog(report, LogLevel.Debug, $"Package {packageContext} has no {commandType} command.");
                }
                else
                {
                    RunCommand(report, packageContext, commandType, payload, command, linker);
                }
            }
            catch (Exception e)
            {
                WriteLog(report, LogLevel.Error, $"{commandType} of {packageContext} failed: {e.Message}");
                // This is the one place a script or setup exception becomes the report's Error,
                // which callers read to decide whether the step failed.
                report.Error = e.ToErrorReport();
            }

            // Messages cross process boundaries, where only a plain exception can be carried.
            foreach (var message in linker.MessageList.Where(m => m.Exception != null))
            {
                message.Exception = new Exception(message.Exception.Message);
            }

            // Replaces the empty list created with the report by the messages the script sent
            // through Linker.
            report.PsMessages = linker.MessageList;
            report.End = DateTime.UtcNow;
            return report;
        }

        private static string GetCommand(PackageContext packageContext, CommandType commandType)
        {
            var manifest = PackageEngineHelpers.LoadManifest(packageContext);
            var key = commandType.ToString();
            // Command names match case-insensitively, so a manifest key "install" serves
            // CommandType.Install. When no key matches, FirstOrDefault returns a default pair
            // whose Value is null. A null Commands also gives null.
            return manifest.Commands?.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.InvariantCultureIgnoreCase)).Value;
        }

        private void RunCommand(OperationReport report, PackageContext packageContext, CommandType commandType, AgentPayload payload, string command, PackageLinkObject linker)
        {
            // Splits at the first colon. "Setup.psm1:Install-App" gives the script Setup.psm1
            // inside the extracted package directory and the function Install-App. Without a
            // colon, IndexOf returns -1, Substring throws, and Run records the exception.
            var separator = command.IndexOf(':');
            var packageDirectory = packageContext.Cache.TemporaryDirectory;
            var script = Path.Combine(packageDirectory, command.Substring(0, separator).Trim());
            var function = command.Substring(separator + 1).Trim();

            WriteLog(report, LogLevel.Informational, $"Running {commandType} of {packageContext}: {command}");

            // Process-scope execution policy, so the package's own unsigned scripts may run.
            Environment.SetEnvironmentVariable("PSExecutionPolicyPreference", "Bypass");

            // A new runspace for each command means functions and variables loaded for one command
            // do not carry over to the next.
            using (var runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault()))
            using (var powerShell = PowerShell.Create())
            {
                runspace.Open();
                // Setting the location lets relative paths inside the script resolve against the
                // extracted package.
                runspace.SessionStateProxy.Path.SetLocation(packageDirectory);
                powerShell.Runspace = runspace;
                AttachStreams(powerShell, report, packageContext, commandType);
                // The instance is set before the _stopped check. A Stop that lands between the two
                // either sees this instance or has already set the flag.
                _powerShell = powerShell;
                if (_stopped)
                {
                    throw new PipelineStoppedException();
                }

                // A .psm1 is imported with -Force, so a module of the same name loaded earlier is
                // loaded again. Any other script is dot-sourced, so its functions are defined in
                // the runspace.
                if (script.EndsWith(".psm1", StringComparison.InvariantCultureIgnoreCase))
                {
                    powerShell.AddCommand("Import-Module").AddParameter("Name", script).AddParameter("Force");
                }
                else
                {
                    // Single quotes are doubled for the PowerShell single-quoted string. A path
                    // like a'b.ps1 becomes 'a''b.ps1'.
                    powerShell.AddScript(". '" + script.Replace("'", "''") + "'");
                }

                powerShell.Invoke();
                // The load commands are cleared so that the second Invoke runs only the function.
                powerShell.Commands.Clear();

                // Looks up functions and cmdlets. The lookup returns null when the script defined
                // no command by that name.
                var functionInfo = runspace.SessionStateProxy.InvokeCommand.GetCommand(function, CommandTypes.Function | CommandTypes.Cmdlet);
                if (functionInfo == null)
                {
                    throw new InvalidOperationException($"Command \"{function}\" not found in \"{script}\".");
                }

                powerShell.AddCommand(functionInfo.Name);
                // Context and Linker are passed only when the function declares them, so a
                // function without parameters still runs.
                if (functionInfo.Parameters.ContainsKey("Context"))
                {
                    powerShell.AddParameter("Context", GetInstallContext(packageContext, commandType, payload));
                }

                if (functionInfo.Parameters.ContainsKey("Linker"))
                {
                    powerShell.AddParameter("Linker", linker);
                }

                // Non-terminating errors reach only the report log, through the Error stream
                // handler. Only an exception thrown by Invoke sets the report's Error in Run.
                powerShell.Invoke();
            }
        }

        /// <summary>
        /// The handlers run on whichever thread PowerShell writes from, which is why WriteLog
        /// locks.
        /// </summary>
        private void AttachStreams(PowerShell powerShell, OperationReport report, PackageContext packageContext, CommandType commandType)
        {
            powerShell.Streams.Progress.DataAdded += (sender, args) =>
            {
                // The sender is the stream's collection, and args.Index is the position of the
                // record just added.
                var record = ((PSDataCollection<ProgressRecord>)sender)[args.Index];
                // PowerShell reports -1 as PercentComplete when the percentage is unknown. Any
                // negative value is marked Indeterminate.
                PackageProgress?.Invoke(new PackageProgress
                {
                    Id = packageContext.Package.Id,
                    CommandType = commandType,
                    Activity = record.Activity,
                    Status = record.StatusDescription,
                    Percent = record.PercentComplete,
                    Indeterminate = record.PercentComplete < 0
                });
            };
            powerShell.Streams.Information.DataAdded += (sender, args) =>
                WriteLog(report, LogLevel.Informational, ((PSDataCollection<InformationRecord>)sender)[args.Index].ToString());
            powerShell.Streams.Verbose.DataAdded += (sender, args) =>
                WriteLog(report, LogLevel.Debug, ((PSDataCollection<VerboseRecord>)sender)[args.Index].Message);
            powerShell.Streams.Debug.DataAdded += (sender, args) =>
                WriteLog(report, LogLevel.Debug, ((PSDataCollection<DebugRecord>)sender)[args.Index].Message);
            powerShell.Streams.Warning.DataAdded += (sender, args) =>
                WriteLog(report, LogLevel.Warning, ((PSDataCollection<WarningRecord>)sender)[args.Index].Message);
            powerShell.Streams.Error.DataAdded += (sender, args) =>
                WriteLog(report, LogLevel.Error, ((PSDataCollection<ErrorRecord>)sender)[args.Index].ToString());
        }

        private static InstallContext GetInstallContext(PackageContext packageContext, CommandType commandType, AgentPayload payload)
        {
            // The object passed to the script as Context. Without a payload, InstallationGuid is
            // Guid.Empty, Packages is null, and InstanceCommand falls back to this package's own
            // command. Null Parameters become an empty dictionary.
            var installContext = new InstallContext
            {
                Id = packageContext.Package.Id,
                Name = packageContext.Package.Name,
                Version = packageContext.Package.Version,
                InstanceName = packageContext.Package.InstanceName,
                PreviousVersion = packageContext.Cache.PreviousVersion,
                InstallationGuid = payload?.InstallationGuid ?? Guid.Empty,
                Arguments = packageContext.Parameters ?? new Dictionary<string, string>(),
                Packages = payload?.ResolvedPackages,
                InstanceDirectory = packageContext.InstanceDirectory,
                TemporaryDirectory = packageContext.Cache.TemporaryDirectory,
                Command = commandType,
                InstanceCommand = payload?.InstanceCommand ?? commandType,
                PackageOnError = payload?.PackageOnError,
                Environment = payload?.EnvironmentContext,
                UpdateStrategy = packageContext.UpdateStrategy
            };
            // Package points back to the same object, so the script sees the same values through
            // Context and Context.Package.
            installContext.Package = installContext;
            return installContext;
        }

        /// <summary>
        /// Each line is stored with a local timestamp and its level, for example "2000-01-01
        /// 12:00:00 Warning: text". The same message also goes to the shared logger.
        /// </summary>
        private static void WriteLog(OperationReport report, LogLevel logLevel, string message)
        {
            // Locked because the stream handlers and the linker can append from different threads.
            lock (report.Log)
            {
                report.Log.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel}: {message}");
            }

            Log.Instance.Write(message, logLevel);
        }

        public void Dispose()
        {
        }
    }
}

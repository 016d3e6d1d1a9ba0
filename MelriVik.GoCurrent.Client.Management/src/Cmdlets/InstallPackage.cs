/*
 * PowerShell cmdlet that collects package install requests from every pipeline record and installs
 * them all in one batch at the end. BeginProcessing resolves the target servers and registers a
 * file package source with ServersCache. ProcessRecord turns each input (a hashtable, a manifest
 * file path, or an id with a version query) into a PackageQuery. EndProcessing passes the list to
 * Process, which checks instance names and runs the install on a background task. Meanwhile the
 * pipeline thread replays queued progress updates, because PowerShell accepts Write calls only
 * from that thread. Process then handles restarts, reports and output, and can hand the rest of
 * the work to the client service.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Clients;
using MelriVik.GoCurrent.Client.Common.Contracts;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.UserManagement.Libraries;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Client.Management.Helpers;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.ClientsNew;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Management.Models;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Cmdlets;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;
using Client.Common.Agent.Models;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet("Install", "Package")]
    public class InstallPackage : BaseCmdlet
    {
        private const string ParamSetDefault = "Default";
        private const string ParamSetHashtable = "Hashtable";
        private const string ParamSetFile = "File";

        /// <summary>
        /// Engine event handlers run on the install task and only enqueue closures here. Process
        /// dequeues and runs them on the pipeline thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> _progressQueue = new();

        /// <summary>
        /// Holds one query per pipeline record. Nothing is installed until EndProcessing.
        /// </summary>
        private readonly List<PackageQuery> _requestedPackages = new();
        /// <summary>
        /// Set once in BeginProcessing, which PowerShell runs before any ProcessRecord that reads
        /// these server guids.
        /// </summary>
        private List<Server> _servers;
        private FilePackageSource _filePackageSource;

        #region DefaultParamSetParameters

        [Alias("Package", "PackageVersion", "Id")]
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
            ParameterSetName = ParamSetDefault)]
        public string PackageId { get; set; }

        [Parameter(Position = 2, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetDefault)]
        [Alias("Version")]
        public VersionQueryWithVariables VersionQuery { get; set; } =
            new(GoCurrent.Common.SemanticVersioning.VersionQuery.EmptyAggressive);

        #endregion

        #region HashtableParamSetParameters

        [Parameter(ValueFromPipeline = true, Mandatory = true, ParameterSetName = ParamSetHashtable)]
        public Hashtable InputHashtable { get; set; }

        #endregion

        #region FileParamSetParameters

        [Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetFile,
            Mandatory = true)]
        public string Path { get; set; }

        #endregion

        #region SharedParameters

        [Alias("Parameters")]
        [Parameter(Mandatory = false, Position = 5)]
        public GoCurrent.Common.Management.Models.Arguments Arguments { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public string InstanceName { get; set; }

        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
        public SwitchParameter UpdateInstance { get; set; }

        [Parameter]
        public Models.UpdateInstanceMode UpdateInstanceMode { get; set; }

        [Parameter]
        public SwitchParameter RestartIfRequired { get; set; } = false;

        [Parameter]
        public string RunAfterRestartScriptPath { get; set; }

        [Parameter]
        public string RunAfterRestartScriptArguments { get; set; }

        [Parameter]
        public UpdateStrategy? UpdateStrategy { get; set; }

        [Parameter]
        public SwitchParameter InstallWithService { get; set; }

        #endregion

        #region CommonParameters

        [Parameter]
        [Alias("Servers")]
        public Server[] Server { get; set; }

        #endregion

        #region Progressbars

        /// <summary>
        /// Bar ids: 1 is overall, 2 is download (child of 1), 3 is sub-download (child of 2), and 4
        /// is package (child of 1).
        /// </summary>
        private readonly CmdletProgressBar _overallProgress;
        private readonly CmdletProgressBar _packageProgress;
        private readonly CmdletProgressBar _downloadProgress;
        private readonly CmdletProgressBar _subDownloadProgress;

        /// <summary>
        /// Writing the record with type Completed makes PowerShell take that bar off the display.
        /// </summary>
        private void Remove(ProgressRecord progressRecord)
        {
            progressRecord.RecordType = ProgressRecordType.Completed;
            WriteProgress(progressRecord);
        }

        public InstallPackage()
        {
            _subDownloadProgress =
                new CmdletProgressBar(
                    new ProgressRecord(3, "Downloading packages", "Starting...") {ParentActivityId = 2},
                    WriteProgress, Remove);
            _downloadProgress =
                new CmdletProgressBar(
                    new ProgressRecord(2, "Downloading packages", "Starting...") {ParentActivityId = 1},
                    WriteProgress, Remove);
            _overallProgress =
                new CmdletProgressBar(new ProgressRecord(1, "Overall Progress", "Starting..."), WriteProgress, Remove);
            _packageProgress =
                new CmdletProgressBar(new ProgressRecord(4, "Installing package...", "Starting...")
                    {
                        ParentActivityId = 1
                    },
                    WriteProgress, Remove);
        }

        #endregion

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            // Servers are resolved and authenticated once per invocation, and every record reuses
            // their guids.
            _servers = ProcessServersWithAuthentication(Server);
            _filePackageSource = new FilePackageSource(PackageRegistry, ClientSettings.Data.FileStorageDirectory);
            // Makes the same file source known to ServersCache, so manifests added through -Path
            // can be resolved later.
            ServersCache.SetFilePackageSource(_filePackageSource);
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // The admin check runs for every record, before anything is queued.
            AdminUtils.EnsureAdmin(ClientData);

            if (!string.IsNullOrWhiteSpace(InstanceName))
            {
                ManifestValidation.ValidateInstanceName(InstanceName);
            }

            // Only one parameter set binds, so exactly one of the three branches adds a query. The
            // hashtable conversion receives the current UpdateInstance, the server guids and the
            // file source.
            if (InputHashtable != null)
            {
                _requestedPackages.Add(HashtableToQueryClient.ConvertToPackageQuery(InputHashtable, InstanceName,
                    UpdateStrategy, UpdateInstance,
                    _servers.Select(s => s.Guid).ToArray(), _filePackageSource));
                return;
            }

            if (Path != null)
            {
                // Adding the path to the file source yields its manifest. The resulting query is
                // pinned to the file source guid instead of the servers.
                var manifest = _filePackageSource.Add(Path);
                _requestedPackages.Add(manifest.ToPackageQuery(InstanceName, UpdateStrategy, ClientConstants.FilePackageSourceGuid));
                return;
            }

            _requestedPackages.Add(new PackageQuery(PackageId, VersionQuery, InstanceName, UpdateStrategy)
            {
                Servers = _servers
                    .Select(s => s.Guid)
                    .ToArray()
            });
        }

        protected override void EndProcessing()
        {
            base.EndProcessing();

            // The engine is disposed when EndProcessing leaves. Any exception from Process becomes
            // an error record, followed by StopProcessing.
            using var packageEngine = GetPackageEngine();
            try
            {
                Process(_requestedPackages, packageEngine);
            }
            catch (Exception e)
            {
                ExceptionHelpers.WriteAsErrorRecord(e, this, nameof(InstallPackage));
                StopProcessing();
            }
        }

        private void Process(List<PackageQuery> requested, PackageEngine packageEngine)
        {
            // Without -UpdateInstance (or UpdateInstance in a hashtable), naming an instance that is already installed is refused.
            // The match ignores case, e.g. "Pos1" collides with an installed "pos1".
            if (!UpdateInstance)
            {
                // A query that sets its own UpdateInstance is exempt, even when the switch is
                // absent.
                var requestedInstanceNames = requested
                    .Where(r => !r.UpdateInstance && !string.IsNullOrWhiteSpace(r.InstanceName))
                    .Select(r => r.InstanceName)
                    .Distinct();

                var installedInstanceNames = PackageRegistry.GetAllInstalled()
                    .Where(i => !string.IsNullOrWhiteSpace(i.Package.InstanceName))
                    .Select(i => i.Package.InstanceName.ToLower())
                    .Distinct()
                    .ToList();

                foreach (var requestedInstanceName in requestedInstanceNames)
                {
                    if (installedInstanceNames.Contains(requestedInstanceName.ToLower()))
                    {
                        throw new GoCurrentException($"Instance already exists: {requestedInstanceName}, add -UpdateInstance if you want to update it.");
                    }
                }
            }
            
            Log.Instance.Debug("Selected package(s) to install:");
            foreach (var packageQuery in requested)
            {
                Log.Instance.Debug($"  - {packageQuery}");
            }

            // Handlers are attached before the task starts, so early progress events are queued as
            // well.
            packageEngine.OverallUpdate += OverallUpdate;
            packageEngine.PackageUpdate += PackageUpdate;
            packageEngine.DownloadStarted += PackageEngineOnDownloadStarted;

            // These locals are captured by the local function and the task lambda.
            // restartIsRequired is set on the install thread and read only after the task has
            // completed.
            var restartIsRequired = false;
            InstallInstruction instructions = null;
            var installWithServiceIsRequested = false;

            // Fired by the engine during install. With -RestartIfRequired, the current
            // instructions are also added as pending. Otherwise only the flag is set, and the
            // instructions are removed from pending later.
            void HandleUpdateNeedsRestart(object sender, EventArgs args)
            {
                restartIsRequired = true;
                if (RestartIfRequired)
                {
                    packageEngine.AddPending(instructions);
                }
            }

            // Maps the cmdlet's enum to the common enum by member name, case-sensitively. A name
            // that the common enum lacks causes an ArgumentException.
            if (!Enum.TryParse<GoCurrent.Common.Enums.UpdateInstanceMode>(UpdateInstanceMode.ToString(), false, out var updateInstanceMode))
            {
                throw new ArgumentException();
            }

            // The full install is first added as pending. If AddPending returns false, nothing is
            // installed here. If the client service package is already installed, the service is
            // asked to update and the method returns. Otherwise the request list is replaced by
            // that service package alone, and RunUpdateOnService runs after it installs.
            // instructions is still null at this point, so the task prepares instructions for the
            // replaced list.
            if (InstallWithService.IsPresent)
            {
                var installingUpdateService = packageEngine.AddPending(packageEngine.PrepareInstall(requested,
                    Arguments?.Value,
                    updateInstanceMode));
                if (!installingUpdateService)
                {
                    return;
                }

                if (packageEngine.PackageRegistry.GetInstalled("go-current-client-service") != null)
                {
                    RunUpdateOnService();
                    return;
                }

                installWithServiceIsRequested = true;
                requested.Clear();
                Log.Instance.Debug("Will only install update service, client service will install rest.");
                requested.Add(new PackageQuery("go-current-client-service", PackageEngine.UpdateVersionQuery));
            }

            var task = Task.Run(async () =>
            {
                instructions ??= packageEngine.PrepareInstall(requested, Arguments?.Value, updateInstanceMode);
                // Subscribed inside the task, just before InstallAsync, so a restart request
                // raised during the install reaches the handler.
                packageEngine.OnRestartRequired += HandleUpdateNeedsRestart;
                return await packageEngine.InstallAsync(instructions, CancellationToken.None);
            });

            // Drains every queued progress action each 200 ms tick, and once more after the task
            // ends so that no update is dropped.
            while (!task.IsCompleted)
            {
                while (_progressQueue.TryDequeue(out var action))
                {
                    action();
                }

                Thread.Sleep(200);
            }

            while (_progressQueue.TryDequeue(out var action))
            {
                action();
            }

            // Restart handling runs before the task exception check, so a faulted install that
            // asked for a restart still reboots or clears its pending entry. An after-restart
            // script is written to the registry only when a path was given.
            if (RestartIfRequired && restartIsRequired)
            {
                WriteWarning("System reboot invoked.");

                if (!string.IsNullOrWhiteSpace(RunAfterRestartScriptPath))
                {
                    RestartFunctions.SetPowerShellStartupSettingsInRegistry(RunAfterRestartScriptPath,
                        RunAfterRestartScriptArguments);
                }

                RestartFunctions.RestartSystem();
            }
            else if (restartIsRequired)
            {
                packageEngine.RemovePending(instructions);
                WriteWarning(
                    "Please ensure all Windows updates have been installed, restart the machine and then try again.");
            }

            // Only the first inner exception is logged and rethrown. Reading task.Result on a
            // faulted task would otherwise throw an AggregateException.
            if (task.Exception != null && task.Exception.InnerExceptions.Count > 0)
            {
                Log.Instance.Error(task.Exception.InnerExceptions.First());
                throw task.Exception.InnerExceptions.First();
            }

            // A false result means the errors were already written and StopProcessing was called.
            if (!ProcessOperationReports(task.Result, instructions))
            {
                return;
            }


            // Each package the engine acted on is written to the pipeline in the same shape that
            // GetInstalledPackage outputs.
            if (instructions?.Cache?.PackageWithAction != null)
            {
                foreach (var package in instructions.Cache.PackageWithAction)
                {
                    WriteObject(GetInstalledPackage.ConvertPackageContext(package));
                }
            }

            if (installWithServiceIsRequested)
            {
                RunUpdateOnService();
            }
        }

        /// <summary>
        /// Starts the client service if it exists but is stopped, then waits one second. Even if
        /// the service does not exist, it still tries to connect. It makes up to ten attempts to
        /// request an update check over a localhost client, one second apart. Only PipeException is
        /// retried. After ten failures it returns with only logged errors, and any other exception
        /// propagates.
        /// </summary>
        private void RunUpdateOnService()
        {
            Log.Instance.Debug("Will request client service to install update.");
            if (!ServiceUtils.ServiceExists("LSGoCurrentClientService"))
            {
                Log.Instance.Debug("Service LSGoCurrentClientService does not exists.");
            }
            else if (!ServiceUtils.ServiceRunning("LSGoCurrentClientService"))
            {
                WinUserManagement.StartService("LSGoCurrentClientService");
                Thread.Sleep(1000);
            }

            var contractDetailsFactory = ContractsRegistrations.RegisterContracts();

            // i is increased only in the catch block, and a successful request breaks out of the
            // loop.
            for (var i = 0; i < 10;)
            {
                try
                {
                    using var client = contractDetailsFactory.Create<IClientServiceContract>("localhost",
                        0, false, "");
                    client.Execute(c => c.RequestCheckForUpdates());
                    Log.Instance.Debug("Requested for update.");
                    break;
                }
                catch (PipeException e)
                {
                    Log.Instance.Error(e);
                    i++;
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Chooses labels from the instruction type and from whether any report has errors. The
        /// summary is written as verbose only when no report is flagged IsError. Each PowerShell
        /// message is printed under its package, and Url takes precedence over Path, so Url null
        /// with Path "C:\a" adds " (C:\a)". Returns true if ThrowIfError passes. Otherwise it
        /// writes the error, stops processing and returns false.
        /// </summary>
        private bool ProcessOperationReports(IList<OperationReport> operationReports, InstallInstruction instructions)
        {
            var reportsWithError = operationReports.GetReportsWithMessageOrErrors();

            PackageMessageHelpers.InstallationLabels(
                PackageMessageHelpers.GetBaseCommandType(instructions),
                PackageMessageHelpers.AnyErrorsInReports(reportsWithError),
                out var completedVerb,
                out var verboseMessage);

            if (reportsWithError.FirstOrDefault(r => r.IsError) == null)
            {
                WriteVerbose(verboseMessage);
            }

            foreach (var operationReport in reportsWithError)
            {
                if (operationReport.PsMessages?.Any() ?? false)
                {
                    WriteVerbose($"{operationReport.PackageContext.Package.Name} ({operationReport.PackageContext.Package.Id}):");

                    foreach (var psMessage in operationReport.PsMessages)
                    {
                        var message = $"    {psMessage.Type}: {psMessage.Message}";
                        if (!string.IsNullOrEmpty(psMessage.Url ?? psMessage.Path))
                        {
                            message += $" ({psMessage.Url ?? psMessage.Path})";
                        }

                        WriteVerbose(message);
                    }
                }
            }

            try
            {
                operationReports.ThrowIfError();
                return true;
            }
            catch (Exception e)
            {
                ExceptionHelpers.WriteAsErrorRecord(e, this, nameof(InstallPackage));
                StopProcessing();
                return false;
            }
        }

        private void OverallUpdate(OverallProgress progress)
        {
            // Wait blocks the pipeline thread until the async helper finishes. This keeps progress
            // writes in queue order.
            _progressQueue.Enqueue(() => Client.Common.Packages.ProgressBarHelpers.OverallUpdate(progress, _overallProgress).Wait());
        }

        private void PackageUpdate(PackageProgress progress)
        {
            _progressQueue.Enqueue(() => Client.Common.Packages.ProgressBarHelpers.PackageUpdate(_packageProgress, progress).Wait());
        }

        private void PackageEngineOnDownloadStarted(object o, Downloader downloader)
        {
            _progressQueue.Enqueue(() =>
                GoCurrent.Common.Downloader.ProgressBarHelpers.ShowDownloadProgressBars(downloader,
                    _downloadProgress, _subDownloadProgress).Wait());
        }
    }
}

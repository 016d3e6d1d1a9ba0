/*
 * Turns package queries or removal lists into an InstallInstruction and then carries that
 * instruction out. Prepare resolves queries through DependencyResolverWithDiff against the
 * registry and the servers. It builds a PackageContext for each package to install, update or
 * remove, prefetches the manifests, and builds parameter requests. PrepareRemoval does the same
 * for removals after checking that no remaining package depends on them. InstallAsync takes a file
 * lock, downloads the full packages, orders the commands with GetSteps, runs each command in an
 * agent from IsolatedAgentProvider, and records finished main commands. On the first failure it
 * runs the package's Rollback and stops. Extraction directories collect in _temporaryDirectories
 * and are deleted after each install and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Downloader;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Parameters;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Common.Telemetry;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// Resolves requested packages against what is installed and what the servers offer, downloads
    /// them, runs their commands in agents and records the results.
    /// </summary>
    public class PackageEngine : IDisposable
    {
        /// <summary>
        /// Latest version, allowing versions outside the installed range.
        /// </summary>
        public static VersionQuery UpdateVersionQuery { get; } = VersionQuery.Parse("!^");

        /// <summary>
        /// Pseudo-package ids under which parameter requests expose the stored system values and
        /// the machine's environment values. The system package's parameters are kept in the
        /// registry under this id.
        /// </summary>
        private const string SystemPackageId = "system";
        private const string EnvironmentPackageId = "environment";
        /// <summary>
        /// The only system keys copied back to the registry by SaveSystemParameters.
        /// </summary>
        private static readonly string[] SystemParameterKeys = { "SqlServerName", "SqlServerInstanceName", "SqlServerInstance" };

        private readonly JsonData<ClientSettings> _clientSettings;
        private readonly JsonData<ClientData> _clientData;
        /// <summary>
        /// Every extraction directory DownloadAsync creates. The list is emptied by
        /// DeleteTemporaryDirectories after each InstallAsync and on Dispose.
        /// </summary>
        private readonly List<string> _temporaryDirectories = new List<string>();

        public PackageRegistry PackageRegistry { get; }
        public ServersCache ServersCache { get; }

        /// <summary>
        /// Carries the total step count, the number of steps done, and a text, for example (6, 0,
        /// "Preparing to install x...").
        /// </summary>
        public event Action<OverallProgress> OverallUpdate;
        public event PackageEvents.PackageProgressHandler PackageUpdate;
        public event EventHandler<MelriVik.GoCurrent.Common.Downloader.Downloader> DownloadStarted;
        /// <summary>
        /// Raised when packages that are sensitive to Windows updates are held back until a
        /// restart.
        /// </summary>
        public event EventHandler OnRestartRequired;

        public PackageEngine(PackageRegistry packageRegistry, JsonData<ClientSettings> clientSettings, JsonData<ClientData> clientData, ServersCache serversCache)
        {
            PackageRegistry = packageRegistry;
            _clientSettings = clientSettings;
            _clientData = clientData;
            ServersCache = serversCache;
        }

        /// <summary>
        /// Resolves the queries (with their dependencies) against the installed packages and the
        /// servers, and fetches the manifests of every package that gets an action.
        /// </summary>
        public InstallInstruction PrepareInstall(List<PackageQuery> packages, Dictionary<string, Dictionary<string, string>> arguments = null, UpdateInstanceMode updateInstanceMode = default, bool informAboutMissingPackages = false)
        {
            return Prepare(packages, arguments, updateInstanceMode, informAboutMissingPackages, true);
        }

        /// <summary>
        /// Every listed package and instance must be installed, or a GoCurrentException is thrown.
        /// The dependency check also runs before anything is downloaded or changed. Null lists
        /// count as empty.
        /// </summary>
        public InstallInstruction PrepareRemoval(List<string> packageIds, List<string> instanceNames)
        {
            var installInstruction = new InstallInstruction
            {
                RemovePackages = packageIds ?? new List<string>(),
                RemoveInstances = instanceNames ?? new List<string>(),
                Cache = NewCache()
            };

            var toRemove = new List<PackageContext>();
            foreach (var packageId in installInstruction.RemovePackages)
            {
                // This lookup uses the id alone, so it finds the package outside any instance.
                toRemove.Add(PackageRegistry.GetInstalled(packageId) ?? throw new GoCurrentException($"Package \"{packageId}\" is not installed."));
            }

            foreach (var instanceName in installInstruction.RemoveInstances)
            {
                var instance = PackageRegistry.GetInstalledInstance(instanceName).ToList();
                if (instance.Count == 0)
                {
                    throw new GoCurrentException($"Instance \"{instanceName}\" is not installed.");
                }

                toRemove.AddRange(instance);
                // Directories are collected for deletion after a successful install. Blank entries
                // are skipped, and Distinct merges packages of one instance that share a
                // directory.
                installInstruction.Cache.RemoveInstanceDirectories.AddRange(instance.Select(c => c.InstanceDirectory).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct());
            }

            // A package still needed by an installed package that stays cannot go.
            var removedKeys = toRemove.Select(c => new KeyValuePair<string, string>(c.Package.Id, c.Package.InstanceName)).ToList();
            // removedKeys tells the dependents check to ignore packages removed in the same
            // instruction. Removing A together with B, which depends on A, therefore passes.
            var installedAdapter = new PackageRegistryAdapter(PackageRegistry);
            foreach (var context in toRemove)
            {
                var dependents = installedAdapter.GetQueriesFromDependents(context.Package.Id, context.Package.InstanceName, removedKeys).Select(d => d.Key).Distinct().ToList();
                if (dependents.Count > 0)
                {
                    throw new GoCurrentException($"Package \"{context}\" is required by: {string.Join(", ", dependents)}.");
                }
            }

            // Dependents go before the packages they depend on.
            var ordered = toRemove.Select(c => c.Package).OrderByDependencies().Reverse().Select(p => toRemove.First(c => c.Package == p)).ToList();
            // Marking every context Remove makes WithAction and GetSteps treat these contexts as
            // removals.
            ordered.ForEach(c => c.Cache.CommandType = CommandType.Remove);

            // As for an install, the manifests are read now, for the pages and the Windows-update check.
            using (var bucket = ServersCache.NewConnectionBucket())
            {
                // Only the manifest and prefetch files are fetched. The call blocks until the
                // download is done.
                DownloadAsync(ordered, true, bucket, CancellationToken.None).GetAwaiter().GetResult();
            }

            // Manifests are loaded here from the prefetched files.
            ordered.ForEach(c => PackageEngineHelpers.LoadManifest(c));
            installInstruction.Cache.PackageWithAction = ordered;
            return installInstruction;
        }

        /// <summary>
        /// True when resolving the queries gives any package to install or update. A server that
        /// needs sign-in fails it with a ServerInstanceException holding the LoginRequiredException.
        /// </summary>
        public bool CheckForUpdates(List<PackageQuery> queries)
        {
            // loadManifests is false here, so nothing is downloaded. Only Install and Update
            // actions count as updates; Remove actions do not.
            var installInstruction = Prepare(queries, null, default, false, false);
            return PackageEngineHelpers.FilterByCommands(installInstruction.Cache.PackageWithAction, CommandType.Install, CommandType.Update).Any();
        }

        public IList<OperationReport> Install(InstallInstruction installInstruction, CancellationToken cancellationToken)
        {
            return InstallAsync(installInstruction, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Downloads the packages of the instruction and runs their commands in agents: removals
        /// first, then the pre, main and post commands of installs and updates, then the finalize
        /// commands. Stops at the first failed command, after its package's Rollback command; the
        /// failed report carries the error.
        /// </summary>
        public async Task<IList<OperationReport>> InstallAsync(InstallInstruction installInstruction, CancellationToken cancellationToken)
        {
            // An instruction read back from disk has no cache and is prepared again.
            if (installInstruction.Cache == null)
            {
                // An instruction without Install queries is treated as a removal. The saved
                // Parameters and UpdateInstanceMode are applied again, and missing packages are
                // not reported.
                installInstruction = (installInstruction.Install?.Count ?? 0) == 0
                    ? PrepareRemoval(installInstruction.RemovePackages, installInstruction.RemoveInstances)
                    : PrepareInstall(installInstruction.Install, installInstruction.Parameters, installInstruction.UpdateInstanceMode);
            }

            var reports = new List<OperationReport>();
            // With nothing to install, update or remove, an empty list returns before the lock is
            // taken.
            var contexts = WithAction(installInstruction.Cache.PackageWithAction).ToList();
            if (contexts.Count == 0)
            {
                return reports;
            }

            // The lock is held for the whole run, downloads and telemetry included. A second
            // InstallAsync running at the same time gets AnotherInstallInProgress.
            using (AcquireInstallLock())
            using (var bucket = ServersCache.NewConnectionBucket())
            {
                try
                {
                    OverallUpdate?.Invoke(new OverallProgress(0, 0, "Downloading packages..."));
                    // This is the full download. Files already extracted by the prefetch during
                    // preparation are skipped by the existence filter in DownloadAsync.
                    await DownloadAsync(contexts, false, bucket, cancellationToken).ConfigureAwait(false);
                    var manifests = contexts.Select(PackageEngineHelpers.LoadManifest).ToList();

                    // Packages sensitive to Windows updates wait for the pending restart: a failed report
                    // of the first of them that requires a restart tells it.
                    if (PackageMessageHelpers.CheckIfWindowsUpdateSensitive(installInstruction) && WindowsUpdatesSensitivity.CheckForWindowsUpdateSensitivity(manifests))
                    {
                        // Nothing is run in this case. One failed report, marked RestartRequired
                        // and built for the first sensitive package's main command, is the whole
                        // result.
                        const string message = "A restart is required before these packages can be installed.";
                        Log.Instance.Warning(message);
                        OnRestartRequired?.Invoke(this, EventArgs.Empty);
                        var sensitive = contexts.First(c => c.Cache.Manifest.WindowsUpdateSensitive);
                        var heldBack = FailedReport(sensitive, sensitive.Cache.CommandType.Value, DateTime.UtcNow, new ErrorReport { Message = message });
                        heldBack.RestartRequired = true;
                        reports.Add(heldBack);
                        return reports;
                    }

                    // Parameters are finalized first because SaveSystemParameters reads the
                    // finalized copies of each request.
                    PackageEngineHelpers.FinalizeParameters(installInstruction);
                    SaveSystemParameters(installInstruction);

                    // Holds when the client service package is installed or updated, not when it
                    // is removed. Only then are access tokens generated for the servers.
                    var installingService = contexts.Any(c => c.Package.Id == "go-current-client-service" && c.Cache.CommandType != CommandType.Remove);
                    var environmentContext = new EnvironmentContext
                    {
                        IsContainer = _clientData.IsContainer(),
                        FullyQualifiedDomainName = EnvironmentVariables.FullyQualifiedDomainName,
                        IpAddress = EnvironmentVariables.IpAddress
                    };
                    PackageEngineHelpers.CreateServiceUser(installingService, _clientSettings.Data.ServiceUser, environmentContext, _clientData);
                    if (installingService)
                    {
                        PackageEngineHelpers.GenerateAccessTokensForNecessaryServers(ServersCache, PackageRegistry.Directory, contexts);
                    }

                    // telemetry is null when the collector could not be created. AddTelemetry and
                    // SendTelemetry allow for that.
                    var steps = GetSteps(contexts);
                    var telemetry = StartTelemetry(contexts);
                    var installationGuid = Guid.NewGuid();
                    using (var agentProvider = new IsolatedAgentProvider(steps.Count, 1))
                    {
                        agentProvider.Start();
                        for (var i = 0; i < steps.Count; i++)
                        {
                            var (context, commandType) = steps[i];
                            // Progress is raised before each step. For example, step 0 of 6 shows
                            // "Preparing to install x...".
                            OverallUpdate?.Invoke(new OverallProgress(steps.Count, i, PackageCoordinator.GetInstallText(commandType, context.Package.Id)));
                            PackageUpdate?.Invoke(new PackageProgress { Id = context.Package.Id, CommandType = commandType, Indeterminate = true });

                            // A new payload is built for each step, so PackageOnError set for a
                            // rollback does not leak into other steps.
                            var payload = GetPayload(installInstruction, context, installationGuid, environmentContext);
                            var report = await ExecuteAsync(agentProvider, context, commandType, payload, cancellationToken).ConfigureAwait(false);
                            reports.Add(report);
                            AddTelemetry(telemetry, report);

                            // After a failure no further steps run, and the failed step is not
                            // recorded. Steps recorded before it stay in the registry.
                            if (report.IsError)
                            {
                                OverallUpdate?.Invoke(new OverallProgress(steps.Count, i + 1, $"{context} failed: {report.Error.Message}", true));
                                // The failed package's Rollback command, where its manifest names one, is told which package failed.
                                if (HasCommand(context, CommandType.Rollback))
                                {
                                    // The rollback is one step beyond the steps.Count the provider
                                    // was created with, so the agent count is raised first.
                                    agentProvider.IncreaseAgentCount(1);
                                    payload.PackageOnError = context.Package.Id;
                                    var rollbackReport = await ExecuteAsync(agentProvider, context, CommandType.Rollback, payload, cancellationToken).ConfigureAwait(false);
                                    reports.Add(rollbackReport);
                                    AddTelemetry(telemetry, rollbackReport);
                                }

                                break;
                            }

                            // Record ignores every command except the package's main one.
                            Record(context, commandType, installationGuid);
                        }
                    }

                    // Instance directories are deleted and "Completed" is reported only when no
                    // report failed. After a failure, telemetry and file clean-up still run below.
                    if (!reports.Any(r => r.IsError))
                    {
                        RemoveInstanceDirectories(installInstruction);
                        OverallUpdate?.Invoke(new OverallProgress(steps.Count, steps.Count, "Completed", false));
                    }

                    // A cancel, or an exception outside ExecuteAsync's handling, skips telemetry
                    // and clean-up and goes straight to the finally block.
                    SendTelemetry(telemetry, contexts, bucket);
                    CleanUpFileStorage();
                }
                finally
                {
                    // Runs even when the install throws or is cancelled, so extraction directories
                    // do not pile up.
                    DeleteTemporaryDirectories();
                }
            }

            return reports;
        }

        /// <summary>
        /// Stores the instruction for the client service to carry out; false when there is
        /// nothing to do.
        /// </summary>
        public bool AddPending(InstallInstruction installInstruction)
        {
            // A null instruction, or a prepared one with no Install, Update or Remove, is not
            // saved. An instruction without Cache, such as one read from disk, is always saved.
            if (installInstruction == null || installInstruction.Cache != null && !WithAction(installInstruction.Cache.PackageWithAction).Any())
            {
                return false;
            }

            PackageRegistry.SavePending(installInstruction);
            return true;
        }

        public void RemovePending(InstallInstruction installInstruction)
        {
            PackageRegistry.RemovePending();
        }

        public void Dispose()
        {
            DeleteTemporaryDirectories();
        }

        /// <summary>
        /// Shared by PrepareInstall and CheckForUpdates. With loadManifests false, no files are
        /// fetched and ParameterRequests stays empty.
        /// </summary>
        private InstallInstruction Prepare(List<PackageQuery> packages, Dictionary<string, Dictionary<string, string>> arguments, UpdateInstanceMode updateInstanceMode, bool informAboutMissingPackages, bool loadManifests)
        {
            var installInstruction = new InstallInstruction
            {
                Install = packages,
                Parameters = arguments,
                UpdateInstanceMode = updateInstanceMode,
                Cache = NewCache()
            };

            using (var bucket = ServersCache.NewConnectionBucket())
            {
                var installedAdapter = new PackageRegistryAdapter(PackageRegistry);
                var sourceAdapter = new SourceListAdapterWithUpdating(ServersCache, bucket);
                // In Merge mode the queries differ from packages; in other modes they are the same
                // list.
                var queries = GetQueries(packages, installedAdapter, updateInstanceMode);

                if (informAboutMissingPackages)
                {
                    // One query without candidates on its servers fails the whole prepare. The
                    // message lists every missing id, for example "a, b".
                    var missing = queries.Where(q => !sourceAdapter.GetCandidates(q.Servers, q.Id, VersionQuery.EmptyPreReleases).Any()).Select(q => q.Id).ToList();
                    if (missing.Count > 0)
                    {
                        throw new GoCurrentException($"Package(s) not found on any server: {string.Join(", ", missing)}.");
                    }
                }

                var resolver = new DependencyResolverWithDiff(sourceAdapter, installedAdapter, Log.Instance);
                foreach (var query in queries)
                {
                    resolver.Add(query, null);
                }

                // ToList finishes resolving before any registry lookups run in the switch.
                foreach (var result in resolver.Resolve().ToList())
                {
                    switch (result.Action)
                    {
                        case ActionType.Install:
                        case ActionType.Update:
                            // New contexts are both actions and resolved packages. Resolved
                            // packages feed the payload's package list.
                            var context = NewContext(result, result.Action == ActionType.Install ? CommandType.Install : CommandType.Update);
                            installInstruction.Cache.PackageWithAction.Add(context);
                            installInstruction.Cache.ResolvedPackages.Add(context);
                            break;
                        case ActionType.Nothing:
                            // An unchanged installed package is still passed to agents as
                            // resolved. It also takes part in GetPayload's instance command.
                            var installed = PackageRegistry.GetInstalled(result.InstalledPackage.Id, result.InstalledPackage.InstanceName);
                            installInstruction.Cache.AlreadyInstalledPackages.Add(installed);
                            installInstruction.Cache.ResolvedPackages.Add(installed);
                            break;
                        case ActionType.Remove:
                            // Only what was asked for is resolved, so nothing else is removed.
                            if (updateInstanceMode != UpdateInstanceMode.JustPackages)
                            {
                                // In the other modes the installed context is marked Remove and
                                // joins the actions.
                                var removed = PackageRegistry.GetInstalled(result.InstalledPackage.Id, result.InstalledPackage.InstanceName);
                                removed.Cache.CommandType = CommandType.Remove;
                                installInstruction.Cache.PackageWithAction.Add(removed);
                            }
                            break;
                    }
                }

                if (loadManifests)
                {
                    var withAction = installInstruction.Cache.PackageWithAction;
                    // Manifests are prefetched because both the minimum version check and the
                    // parameter requests read them. A failed check ends the prepare.
                    DownloadAsync(withAction, true, bucket, CancellationToken.None).GetAwaiter().GetResult();
                    PackageEngineHelpers.ValidateManifestMinVersion(withAction.Select(PackageEngineHelpers.LoadManifest).ToList());
                    installInstruction.Cache.ParameterRequests = GetParameterRequests(installInstruction, arguments);
                }
            }

            return installInstruction;
        }

        /// <summary>
        /// Each cache starts with empty lists and the current system context.
        /// </summary>
        private InstallInstructionCache NewCache()
        {
            return new InstallInstructionCache
            {
                PackageWithAction = new List<PackageContext>(),
                AlreadyInstalledPackages = new List<PackageContext>(),
                ResolvedPackages = new List<PackageContext>(),
                ParameterRequests = new List<ParameterRequest>(),
                RemoveInstanceDirectories = new List<string>(),
                SystemContext = GetSystemContext()
            };
        }

        private List<PackageQuery> GetQueries(List<PackageQuery> packages, IInstalledAdapter installedAdapter, UpdateInstanceMode updateInstanceMode)
        {
            // Null server lists are filled in on the same query objects, so the caller's queries
            // change as well.
            var queries = updateInstanceMode == UpdateInstanceMode.Merge ? PackageQueryMerger.Merge(packages, installedAdapter) : packages;
            foreach (var query in queries)
            {
                // No servers means all servers, in their priority order.
                query.Servers ??= new Guid[0];
            }

            // Outside Merge mode, packages and queries are the same list, so renaming the packages
            // renames the queries.
            if (updateInstanceMode == UpdateInstanceMode.AlwaysCreateNewInstances)
            {
                // Case-insensitive keys mean "Prod" and "prod" share one generated name. Names
                // with no installed instance are kept.
                var newNames = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var query in packages.Where(q => !string.IsNullOrWhiteSpace(q.InstanceName) && installedAdapter.GetInstalledInstance(q.InstanceName).Any()))
                {
                    if (!newNames.ContainsKey(query.InstanceName))
                    {
                        newNames[query.InstanceName] = InstanceNameGenerator.Generate();
                    }

                    query.InstanceName = newNames[query.InstanceName];
                }
            }

            return queries;
        }

        /// <summary>
        /// An installed package supplies its directory, parameters, dates and previous version. A
        /// new instance first reuses a directory already used by that instance, and otherwise takes
        /// the valid instances directory joined with the instance name.
        /// </summary>
        private PackageContext NewContext(DependencyDiffResult result, CommandType commandType)
        {
            var package = result.NewPackage.ToPackageInfo();
            var installed = result.InstalledPackage == null ? null : PackageRegistry.GetInstalled(result.InstalledPackage.Id, result.InstalledPackage.InstanceName);
            var instanceDirectory = installed?.InstanceDirectory;
            if (instanceDirectory == null && package.Instance)
            {
                // For example, a new instance "Prod" with no directory yet gets "<instances
                // dir>\Prod".
                instanceDirectory = PackageRegistry.GetInstalledInstance(package.InstanceName).Select(c => c.InstanceDirectory).FirstOrDefault(d => d != null)
                                    ?? Path.Combine(ClientHelpers.GetValidInstancesDir(_clientSettings.Data.InstancesInstallDir), package.InstanceName);
            }

            // The update strategy comes from the query, else from the installed package, else from
            // the default.
            var context = new PackageContext
            {
                Package = package,
                ServerSourceGuid = result.NewPackage.ServerSourceGuid,
                UpdateStrategy = result.NewPackage.PackageQuery?.UpdateStrategy ?? installed?.UpdateStrategy ?? default,
                InstanceDirectory = instanceDirectory,
                Parameters = installed?.Parameters,
                DateTimeInstall = installed?.DateTimeInstall,
                DateTimeUpdate = installed?.DateTimeUpdate
            };
            context.Cache.CommandType = commandType;
            // Null for a fresh install. The script sees it as Context.PreviousVersion.
            context.Cache.PreviousVersion = installed?.Package.Version;
            return context;
        }

        /// <summary>
        /// One request per instance (and one for packages outside instances), holding the
        /// parameters of its packages plus the "system" and "environment" values they may refer
        /// to.
        /// </summary>
        private List<ParameterRequest> GetParameterRequests(InstallInstruction installInstruction, Dictionary<string, Dictionary<string, string>> arguments)
        {
            var requests = new List<ParameterRequest>();
            // Packages outside instances are grouped under the empty string. Their request gets a
            // null instance name.
            var groups = installInstruction.Cache.PackageWithAction.GroupBy(c => c.Package.InstanceName ?? string.Empty);
            foreach (var group in groups)
            {
                var contexts = group.ToList();
                var manifests = contexts.Select(c => c.Cache.Manifest).ToList();
                // The system keys are hidden parameters of the pseudo-manifest, so packages can
                // refer to them without the user being asked.
                manifests.Add(new Manifest { Id = SystemPackageId, Version = "1.0.0", Parameters = SystemParameterKeys.Select(k => new ParameterDto { Key = k, Hidden = true }).ToList() });
                var environment = new Dictionary<string, string>
                {
                    { "FullyQualifiedDomainName", EnvironmentVariables.FullyQualifiedDomainName },
                    { "IpAddress", EnvironmentVariables.IpAddress },
                    { "ProgramFiles", EnvironmentVariables.ProgramFiles },
                    { "ProgramFilesX86", EnvironmentVariables.ProgramFilesX86 }
                };
                manifests.Add(new Manifest { Id = EnvironmentPackageId, Version = "1.0.0", Parameters = environment.Keys.Select(k => new ParameterDto { Key = k, Hidden = true }).ToList() });

                var parameterManagement = new ParameterManagement(manifests);
                // Stored system values and the environment values are set first, installed package
                // values next, and the caller's arguments last, through SetParameters.
                parameterManagement.SetArguments(new Dictionary<string, Dictionary<string, string>>
                {
                    { SystemPackageId, installInstruction.Cache.SystemContext.Parameters ?? new Dictionary<string, string>() },
                    { EnvironmentPackageId, environment }
                });
                // Updated packages keep the values they were installed with.
                parameterManagement.SetArguments(contexts.Where(c => c.Parameters != null).ToDictionary(c => c.Package.Id, c => c.Parameters));

                // The last argument is the request's position in the list: 0, 1, and so on.
                var request = new ParameterRequest(parameterManagement, contexts, contexts.ToDictionary(c => c.Package.Id, c => c.Package.Name ?? c.Package.Id), group.Key == string.Empty ? null : group.Key, requests.Count);
                request.SetParameters(arguments ?? new Dictionary<string, Dictionary<string, string>>());
                requests.Add(request);
            }

            return requests;
        }

        /// <summary>
        /// Without an installed system package, a fresh one with version 1.0.0 and no parameters is
        /// used.
        /// </summary>
        private PackageContext GetSystemContext()
        {
            return PackageRegistry.GetInstalled(SystemPackageId) ?? new PackageContext
            {
                Package = new PackageInfo { Id = SystemPackageId, Name = SystemPackageId, Version = "1.0.0" },
                Parameters = new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// The system values given for this install are kept for later installs.
        /// </summary>
        private void SaveSystemParameters(InstallInstruction installInstruction)
        {
            var systemContext = installInstruction.Cache.SystemContext;
            systemContext.Parameters ??= new Dictionary<string, string>();
            var changed = false;
            foreach (var request in installInstruction.Cache.ParameterRequests)
            {
                var parameters = request.CopyOfFinalizedParameters();
                foreach (var key in SystemParameterKeys)
                {
                    var value = parameters.GetParameter(SystemPackageId, key);
                    // Only non-empty values that differ are stored. For example, a new
                    // SqlServerName replacing the stored one sets changed, while an empty value
                    // never clears a stored key. When several requests give a value, the last one
                    // wins.
                    if (!string.IsNullOrEmpty(value) && (!systemContext.Parameters.TryGetValue(key, out var old) || old != value))
                    {
                        systemContext.Parameters[key] = value;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                // The registry is written once, and only if something changed.
                PackageRegistry.UpdateInstalled(systemContext);
            }
        }

        /// <summary>
        /// Downloads the files of each package (only its manifest and prefetch files when
        /// prefetchOnly) from its server, or takes them from the file storage, and extracts them
        /// into a temporary directory of the package.
        /// </summary>
        private async Task DownloadAsync(List<PackageContext> contexts, bool prefetchOnly, ConnectionBucket bucket, CancellationToken cancellationToken)
        {
            var downloader = ClientDownloaderHelpers.GetDownloader(_clientSettings.Data.FileStorageDirectory, cancellationToken, bucket);
            var sizeCheck = new DownloadSizeCheck(_clientSettings.Data.FileStorageDirectory);
            var requests = new List<KeyValuePair<string, List<DownloadRequest>>>();
            foreach (var context in contexts)
            {
                // The directory is created once per context and reused. The files prefetched
                // during preparation therefore remain for the install's full download.
                if (context.Cache.TemporaryDirectory == null)
                {
                    context.Cache.TemporaryDirectory = Constants.TempDir("Packages", Path.GetRandomFileName());
                    _temporaryDirectories.Add(context.Cache.TemporaryDirectory);
                }

                // A context without a server uses Guid.Empty.
                var server = context.ServerSourceGuid ?? Guid.Empty;
                // Files already in the file storage need no server.
                var serverInstance = ServersCache.ContainsServer(server) ? ServersCache.GetPackageSource(server).ServerInstance : new ServerInstance { Guid = server };
                sizeCheck.SetFilesDestination(context.Cache.TemporaryDirectory);
                // A prefetch keeps only prefetch files and the manifest. A full download keeps
                // only files not yet present in the directory. The size check counts only the
                // files it is given.
                var files = sizeCheck.AddFiles(GetFileList(context, bucket)
                    .Where(f => prefetchOnly ? f.Prefetch || f.Destination == Manifest.MANIFEST_FILENAME : !File.Exists(Path.Combine(context.Cache.TemporaryDirectory, f.Destination))))
                    .Select(f => f.ToDownloadRequest(serverInstance, context.Cache.TemporaryDirectory))
                    .ToList();
                requests.Add(new KeyValuePair<string, List<DownloadRequest>>(context.ToString(), files));
            }

            // Free space for the files and their extraction is checked before any download starts.
            sizeCheck.CheckSize();
            // Requests are queued under the package's text, one group per context.
            requests.ForEach(r => downloader.Add(r.Value, r.Key));
            DownloadStarted?.Invoke(this, downloader);
            await downloader.WhenDone().ConfigureAwait(false);
        }

        /// <summary>
        /// The file list is kept by package hash, so a package installed once can be extracted
        /// again (for its removal) without its server.
        /// </summary>
        private List<PackageFile> GetFileList(PackageContext context, ConnectionBucket bucket)
        {
            // An empty hash always asks the server, and the list is not cached.
            var hash = context.Package.Hash;
            if (!string.IsNullOrEmpty(hash) && PackageRegistry.TestFileListForPackage(hash))
            {
                return PackageRegistry.GetFileListForPackage(hash);
            }

            var source = ServersCache.GetClientRequired<IPackageSourceContract>(context.ServerSourceGuid ?? Guid.Empty, bucket);
            var fileList = source.GetFileList(context.Package.Id, context.Package.GetVersion());
            if (!string.IsNullOrEmpty(hash))
            {
                PackageRegistry.SaveFileListForPackage(hash, fileList);
            }

            return fileList;
        }

        /// <summary>
        /// Only the commands a package's manifest names are run.
        /// </summary>
        private static List<(PackageContext, CommandType)> GetSteps(List<PackageContext> contexts)
        {
            // Remove A, install B and update C give PreRemove A, Remove A, PreInstall B, PreUpdate
            // C, Install B, Update C, PostInstall B, PostUpdate C, Finalize B, Finalize C. The
            // filter below then keeps only the commands the manifests name.
            var removals = PackageEngineHelpers.FilterByCommands(contexts, CommandType.Remove).ToList();
            var installs = PackageEngineHelpers.FilterByNotInCommands(contexts, CommandType.Remove).ToList();
            var steps = new List<(PackageContext, CommandType)>();
            foreach (var context in removals)
            {
                steps.Add((context, CommandType.PreRemove));
                steps.Add((context, CommandType.Remove));
            }

            // Any context that is not an Install is given the update pair of pre and post
            // commands.
            steps.AddRange(installs.Select(c => (c, c.Cache.CommandType == CommandType.Install ? CommandType.PreInstall : CommandType.PreUpdate)));
            steps.AddRange(installs.Select(c => (c, c.Cache.CommandType.Value)));
            steps.AddRange(installs.Select(c => (c, c.Cache.CommandType == CommandType.Install ? CommandType.PostInstall : CommandType.PostUpdate)));
            steps.AddRange(installs.Select(c => (c, CommandType.Finalize)));

            // The main command always counts, so the package is recorded even without a script.
            return steps.Where(s => s.Item2 == s.Item1.Cache.CommandType || HasCommand(s.Item1, s.Item2)).ToList();
        }

        private static bool HasCommand(PackageContext context, CommandType commandType)
        {
            // Compared with true, so a manifest without Commands counts as having no command.
            return context.Cache.Manifest.Commands?.Keys.Any(k => string.Equals(k, commandType.ToString(), StringComparison.InvariantCultureIgnoreCase)) == true;
        }

        private static AgentPayload GetPayload(InstallInstruction installInstruction, PackageContext context, Guid installationGuid, EnvironmentContext environmentContext)
        {
            // Outside an instance, the instance command is the package's own command. Inside one,
            // it is Remove if all the instance's packages are removed, Install if all are
            // installed, and Update otherwise. For example, one package installed next to an
            // unchanged one gives Update.
            var instance = context.Package.InstanceName;
            var instanceCommand = context.Cache.CommandType.Value;
            if (!string.IsNullOrWhiteSpace(instance))
            {
                var instancePackages = installInstruction.Cache.PackageWithAction.Concat(installInstruction.Cache.AlreadyInstalledPackages).Where(c => c.Package.InstanceName == instance).ToList();
                instanceCommand = instancePackages.All(c => c.Cache.CommandType == CommandType.Remove) ? CommandType.Remove
                    : instancePackages.All(c => c.Cache.CommandType == CommandType.Install) ? CommandType.Install
                    : CommandType.Update;
            }

            // Only resolved packages of the same instance are listed. With a null instance, these
            // are the packages outside instances.
            return new AgentPayload
            {
                InstallationGuid = installationGuid,
                InstanceCommand = instanceCommand,
                EnvironmentContext = environmentContext,
                ResolvedPackages = installInstruction.Cache.ResolvedPackages
                    .Where(c => c.Package.InstanceName == instance)
                    .Select(c => new PackageInInstall { Id = c.Package.Id, Version = c.Package.Version })
                    .ToList()
            };
        }

        /// <summary>
        /// A command that cannot be run at all gives a failed report; a cancel ends the install.
        /// </summary>
        private async Task<OperationReport> ExecuteAsync(IsolatedAgentProvider agentProvider, PackageContext context, CommandType commandType, AgentPayload payload, CancellationToken cancellationToken)
        {
            // A cancel before the step starts throws without taking an agent.
            cancellationToken.ThrowIfCancellationRequested();
            var start = DateTime.UtcNow;
            try
            {
                // Each agent is disposed after its command.
                using (var agent = await agentProvider.GetAgent().ConfigureAwait(false))
                {
                    // The agent's progress is passed straight on to PackageUpdate.
                    agent.PackageProgress += progress => PackageUpdate?.Invoke(progress);
                    // The isolated handler waits for its agent synchronously.
                    return await Task.Run(() => agent.Execute(context, commandType, payload, cancellationToken)).ConfigureAwait(false);
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Any exception thrown while cancellation is requested ends InstallAsync as a
                // cancel, without a failed report.
                throw new OperationCanceledException(cancellationToken);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, $"{commandType} of {context} failed.");
                // Other failures, such as an agent that could not be started, become a failed
                // report. The install loop then handles that report like a script error.
                return FailedReport(context, commandType, start, e.ToErrorReport());
            }
        }

        /// <summary>
        /// The report of a command that did not run, or did not finish.
        /// </summary>
        private static OperationReport FailedReport(PackageContext context, CommandType commandType, DateTime start, ErrorReport error)
        {
            return new OperationReport
            {
                PackageContext = context,
                Command = commandType,
                Start = start,
                End = DateTime.UtcNow,
                Error = error,
                TelemetryGuid = Guid.NewGuid(),
                PsMessages = new List<PackageMessage>()
            };
        }

        /// <summary>
        /// Records a finished main command in the registry and the install history.
        /// </summary>
        private void Record(PackageContext context, CommandType commandType, Guid installationGuid)
        {
            // Pre, post, finalize and rollback commands change nothing in the registry.
            if (commandType != context.Cache.CommandType)
            {
                return;
            }

            var now = DateTime.Now;
            if (commandType == CommandType.Remove)
            {
                PackageRegistry.RemoveInstalled(context);
            }
            else
            {
                // An existing install date is kept, so an update keeps the original install time
                // and sets only the update time.
                context.DateTimeInstall ??= now;
                if (commandType == CommandType.Update)
                {
                    context.DateTimeUpdate = now;
                }

                PackageRegistry.UpdateInstalled(context);
            }

            _clientData.Data.InstalledPackagesHistory.Add(new PackageHistory
            {
                InstallationId = installationGuid,
                PackageId = context.Package.Id,
                PackageName = context.Package.Name,
                Date = now,
                Version = context.Package.Version,
                PreviousVersion = context.Cache.PreviousVersion,
                InstanceName = context.Package.InstanceName,
                Process = commandType.ToString(),
                ProcessType = ComponentType.Value.ToString(),
                ProcessTypeVersion = Headers.CurrentVersion.ToString()
            });
            // Saved after each recorded package, so the history already written stays even if a
            // later step fails.
            _clientData.Save();
        }

        private void RemoveInstanceDirectories(InstallInstruction installInstruction)
        {
            foreach (var directory in installInstruction.Cache.RemoveInstanceDirectories ?? new List<string>())
            {
                // The directory is deleted only when no installed package still uses it.
                if (Directory.Exists(directory) && !PackageRegistry.GetAllInstalled().Any(c => c.InstanceDirectory == directory))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception e)
                    {
                        // The packages are removed; the folder left behind shows as a failed progress bar.
                        Log.Instance.Error(e, $"Instance directory {directory} could not be removed.");
                        PackageUpdate?.Invoke(new PackageProgress { Id = Path.GetFileName(directory), CommandType = CommandType.RemoveInstanceFailed, Status = e.Message });
                    }
                }
            }
        }

        /// <summary>
        /// Telemetry needs the Windows identity and event log; where they cannot be had, the
        /// install goes on without it.
        /// </summary>
        private InstallTelemetryCollector StartTelemetry(List<PackageContext> contexts)
        {
            try
            {
                // The restart state at the start is recorded. Null is returned on failure so the
                // install can go on.
                return new InstallTelemetryCollector(_clientData.Data.Id, contexts, PackageEngineHelpers.RestartRequired());
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Install telemetry is not collected.");
                return null;
            }
        }

        private static void AddTelemetry(InstallTelemetryCollector telemetry, OperationReport report)
        {
            if (telemetry == null)
            {
                return;
            }

            try
            {
                // The restart state is read again after each command. Failed commands also get the
                // event log entries from their own time window.
                report.RestartRequired = PackageEngineHelpers.RestartRequired();
                if (report.IsError)
                {
                    report.EventLogsEntries = ErrorReportExtensions.GetEventLogs(report.Start.ToUniversalTime(), report.End.ToUniversalTime());
                }

                telemetry.AddExecutionReport(report, report.RestartRequired);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Install telemetry of " + report.PackageContext + " is not collected.");
            }
        }

        private void SendTelemetry(InstallTelemetryCollector telemetry, List<PackageContext> contexts, ConnectionBucket bucket)
        {
            // Telemetry goes to the first context's non-empty server. When all packages came
            // without a server, FirstOrDefault on the nullable guids gives null and nothing is
            // sent.
            var server = contexts.Select(c => c.ServerSourceGuid).FirstOrDefault(g => g.HasValue && g != Guid.Empty);
            if (server == null)
            {
                return;
            }

            try
            {
                var packageSource = ServersCache.GetClientRequired<IPackageSourceContract>(server.Value, bucket);
                // Reports kept on disk after an earlier send failed go along.
                InstallTelemetryCollector.SendFromDisk(packageSource, PackageRegistry.Directory);
                // Reports kept on disk are sent even when this install's collector is null.
                telemetry?.SendWithFallback(packageSource, PackageRegistry.Directory);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Install telemetry is not sent.");
            }
        }

        /// <summary>
        /// One install at a time per client directory.
        /// </summary>
        private IDisposable AcquireInstallLock()
        {
            Directory.CreateDirectory(PackageRegistry.Directory);
            try
            {
                // FileShare.None makes a second open fail with IOException while this stream is
                // open. DeleteOnClose removes the file when the returned stream is disposed.
                return new FileStream(Path.Combine(PackageRegistry.Directory, "Install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                throw new AnotherInstallInProgress();
            }
        }

        /// <summary>
        /// Housekeeping after an install; a failure here does not fail the install.
        /// </summary>
        private void CleanUpFileStorage()
        {
            try
            {
                PackageCleanup.FileCleanUp(PackageRegistry, false, _clientSettings.Data.FileStorageDirectory, _clientSettings.Data.FileCleanupIntervalDays);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "File storage clean-up failed.");
            }
        }

        private static IEnumerable<PackageContext> WithAction(IEnumerable<PackageContext> contexts)
        {
            return PackageEngineHelpers.FilterByCommands(contexts, CommandType.Install, CommandType.Update, CommandType.Remove);
        }

        private void DeleteTemporaryDirectories()
        {
            // Failed deletions are logged and the list is cleared anyway, so later calls do not
            // try those directories again.
            foreach (var directory in _temporaryDirectories.Where(Directory.Exists))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    Log.Instance.Error(e);
                }
            }

            _temporaryDirectories.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// Resolves, downloads and runs package installs, updates and removals.
    /// </summary>
    public class PackageEngine : IDisposable
    {
        /// <summary>
        /// Latest version, allowing versions outside the installed range.
        /// </summary>
        public static VersionQuery UpdateVersionQuery { get; } = VersionQuery.Parse("!^");

        private readonly JsonData<ClientSettings> _clientSettings;
        private readonly JsonData<ClientData> _clientData;

        public PackageRegistry PackageRegistry { get; }
        public ServersCache ServersCache { get; }

        public event Action<OverallProgress> OverallUpdate;
        public event PackageEvents.PackageProgressHandler PackageUpdate;
        public event EventHandler<MelriVik.GoCurrent.Common.Downloader.Downloader> DownloadStarted;
        public event EventHandler OnRestartRequired;

        public PackageEngine(PackageRegistry packageRegistry, JsonData<ClientSettings> clientSettings, JsonData<ClientData> clientData, ServersCache serversCache)
        {
            PackageRegistry = packageRegistry;
            _clientSettings = clientSettings;
            _clientData = clientData;
            ServersCache = serversCache;
        }

        public InstallInstruction PrepareInstall(List<PackageQuery> packages, Dictionary<string, Dictionary<string, string>> arguments = null, UpdateInstanceMode updateInstanceMode = default, bool informAboutMissingPackages = false)
        {
            throw new NotImplementedException();
        }

        public InstallInstruction PrepareRemoval(List<string> packageIds, List<string> instanceNames)
        {
            throw new NotImplementedException();
        }

        public bool CheckForUpdates(List<PackageQuery> queries)
        {
            throw new NotImplementedException();
        }

        public IList<OperationReport> Install(InstallInstruction installInstruction, CancellationToken cancellationToken)
        {
            return InstallAsync(installInstruction, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IList<OperationReport>> InstallAsync(InstallInstruction installInstruction, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public bool AddPending(InstallInstruction installInstruction)
        {
            throw new NotImplementedException();
        }

        public void RemovePending(InstallInstruction installInstruction)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}

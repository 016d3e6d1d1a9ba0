/*
 * Holds the client services every page reaches through the static Instance. Init must run before
 * anything else is read. It stores the arguments, resolves the client directory and opens
 * ClientSettings.json, Servers.json and Installers.json there. It then loads the client data and
 * builds the package registry, authentication cache, servers cache and file package source on top
 * of them. PackageEngine is built lazily from those same objects, so reading it before Init passes
 * nulls.
 */
using System;
using System.IO;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Wizard.Arguments;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Wizard
{
    /// <summary>
    /// The client data and services every page shares, set up once at start for one client
    /// directory, as the cmdlets set up theirs.
    /// </summary>
    public class WizardService
    {
        private PackageEngine _packageEngine;

        public static WizardService Instance { get; set; } = new WizardService();

        public WizardArguments Arguments { get; set; }
        public string ClientDirectory { get; private set; }
        /// <summary>
        /// Reads through ClientData, so it fails before Init has loaded it.
        /// </summary>
        public Guid ClientGuid => ClientData.Data.Id;
        public JsonData<ClientSettings> ClientSettings { get; private set; }
        public JsonData<ClientData> ClientData { get; private set; }
        public JsonData<ServersData> ServersData { get; private set; }
        public JsonData<InstallersData> InstallersData { get; private set; }
        public PackageRegistry PackageRegistry { get; private set; }
        public ServersAuthCacheService ServersAuthCacheService { get; private set; }
        public ServersCache ServersCache { get; private set; }
        public FilePackageSource FilePackageSource { get; private set; }
        public IProgressBar TaskbarProgressBarAdapter { get; set; }
        /// <summary>
        /// When set, App uses it as the process exit code on exit.
        /// </summary>
        public int? OverwriteExitCode { get; set; }

        /// <summary>
        /// Created on first use; InstallingPage attaches its progress handlers to each engine, so
        /// every install gets a fresh one after ClearPackageEngine.
        /// </summary>
        public PackageEngine PackageEngine => _packageEngine ??= new PackageEngine(PackageRegistry, ClientSettings, ClientData, ServersCache);

        public void ClearPackageEngine()
        {
            // Disposes the current engine; the next PackageEngine read builds a new one.
            _packageEngine?.Dispose();
            _packageEngine = null;
        }

        public void Init(WizardArguments arguments)
        {
            Arguments = arguments;
            ClientDirectory = arguments.ClientDirectory ?? ClientConstants.DefaultClientDirectory;

            // The lambda reads ClientData when an id is asked for, not now, so it can be
            // registered before ClientData is loaded.
            Headers.SetClientId(() => ClientData.Data.Id);
            ClientSettings = new JsonData<ClientSettings>(Path.Combine(ClientDirectory, "ClientSettings.json"), true);
            ServersData = new JsonData<ServersData>(Path.Combine(ClientDirectory, "Servers.json"), true);
            InstallersData = new JsonData<InstallersData>(Path.Combine(ClientDirectory, "Installers.json"), true);
            ClientData = ClientDataManagement.LoadData(ClientDirectory);

            PackageRegistry = new PackageRegistry(ClientDirectory);
            ServersAuthCacheService = new ServersAuthCacheService(PatCredentialRepositoryProvider.Get());
            // The servers cache and FilePackageSource both work over the same registry and file
            // storage directory.
            ServersCache = new ServersCache(ServersData, ClientDirectory, Headers.GetHeaders(),
                new LocalPackageSource(PackageRegistry, ClientSettings.Data.FileStorageDirectory),
                ServersAuthCacheService);
            FilePackageSource = new FilePackageSource(PackageRegistry, ClientSettings.Data.FileStorageDirectory);
            // Hands the file package source to the servers cache once both exist.
            ServersCache.SetFilePackageSource(FilePackageSource);
            // Drops any earlier engine reference so the next read builds one from the new
            // services.
            _packageEngine = null;
        }
    }
}

/*
 * Base for the client cmdlets. In BeginProcessing it resolves the client directory and loads the
 * settings, server and installer JSON files. It builds the package registry, client data and a
 * servers cache on first use, and package engines and server logins work through these. The
 * servers cache dictionary and the auth cache service are static, so every cmdlet run in the
 * process that targets the same directory shares one cache and its ServersData object. Derived
 * cmdlets must call base.BeginProcessing before using ServersCache, GetPackageEngine or
 * ProcessServers, because those read ClientSettings and ServersData, which it assigns.
 */
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Management.Helpers;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    public class BaseCmdlet : Cmdlet
    {
        private JsonData<ClientData>? _clientData;
        private PackageRegistry? _packageRegistry;
        /// <summary>
        /// Static, so it is built once and then shared by all cmdlet instances in the process,
        /// unlike the per-instance fields above.
        /// </summary>
        private static ServersAuthCacheService? _serversAuthCacheService;
        /// <summary>
        /// Keyed by ServersCacheKey, so directories that differ only in case or a trailing slash
        /// share one entry for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, ServersCache> ServersCachePerDir = new();

        [Parameter(Mandatory = false)]
        public string? Directory { get; set; }

        /// <summary>
        /// Falls back to the default client directory when -Directory is not given; every file path
        /// and the cache key derive from this value.
        /// </summary>
        protected string ClientDirectory => Directory ?? ClientConstants.DefaultClientDirectory;

        protected virtual ServersAuthCacheService ServersAuthCacheService
        {
            get
            {
                if (_serversAuthCacheService == null)
                {
                    _serversAuthCacheService = new ServersAuthCacheService(PatCredentialRepositoryProvider.Get());
                }
                return _serversAuthCacheService;
            }
        }

        protected virtual PackageRegistry PackageRegistry
        {
            get
            {
                if (_packageRegistry == null)
                {
                    // Created per cmdlet instance on first access, rooted at the client directory.
                    _packageRegistry = new PackageRegistry(ClientDirectory);
                }
                return _packageRegistry;
            }
        }
        
        protected JsonData<ClientSettings> ClientSettings { get; private set; }
        protected JsonData<ServersData> ServersData { get; private set; }
        protected JsonData<InstallersData> InstallersData { get; private set; }

        /// <summary>
        /// Deferred so the file is read only when something asks for it, such as the client-id
        /// callback registered in BeginProcessing.
        /// </summary>
        protected JsonData<ClientData> ClientData => _clientData ??= ClientDataManagement.LoadData(ClientDirectory);

        protected virtual ServersCache ServersCache
        {
            get
            {
                string path = ServersCacheKey;
                if (ServersCachePerDir.ContainsKey(path))
                {
                    return ServersCachePerDir[path];
                }

                // The cache keeps the ServersData and settings of the first cmdlet that uses this
                // directory; later calls reuse those objects (BeginProcessing hands them the same ServersData).
                return ServersCachePerDir[path] = new ServersCache(ServersData, ClientDirectory,
                    Headers.GetHeaders(),
                    new LocalPackageSource(PackageRegistry, ClientSettings.Data.FileStorageDirectory),
                    ServersAuthCacheService);
            }
        }

        /// <summary>
        /// Example: "C:\Client\" and "c:\client/" both become "c:\client".
        /// </summary>
        private string ServersCacheKey => ClientDirectory.ToLower().TrimEnd('\\', '/');

        /// <summary>
        /// A new engine on each call, but every engine shares this instance's registry, settings
        /// and client data and the per-directory servers cache.
        /// </summary>
        protected PackageEngine GetPackageEngine() =>
            new PackageEngine(PackageRegistry, ClientSettings, ClientData, ServersCache);


        protected override void BeginProcessing()
        {
            ComponentType.Set(ComponentTypes.PowerShell);
            // Passes a callback rather than the id, so the ClientData file is loaded only when the
            // id is actually read.
            Headers.SetClientId(() => ClientData.Data.Id);
            ClientSettings = new JsonData<ClientSettings>(System.IO.Path.Combine(ClientDirectory, "ClientSettings.json"), true);
            // Taking the cached ServersData keeps this cmdlet and the shared ServersCache on one
            // object, so the cache holds the same data that ProcessServers updates and saves.
            // Reading Servers.json again would give a separate copy.
            ServersData = ServersCachePerDir.TryGetValue(ServersCacheKey, out var serversCache)
                ? serversCache.ServersDataService.ServersData
                : new JsonData<ServersData>(System.IO.Path.Combine(ClientDirectory, "Servers.json"), true);
            InstallersData = new JsonData<InstallersData>(System.IO.Path.Combine(ClientDirectory, "Installers.json"), true);
            SODebug.Init(0, 0, 7, false, ClientDirectory);

            // Null when either cmdlet assembly is not loaded or the versions agree; otherwise the
            // message is both logged and shown to the user.
            string? warning = ServerClientVersionComparer.Compare();
            if (warning != null)
            {
                Log.Instance.Warning(warning);
                WriteWarning(warning);
            }

            Log.Instance.Debug($"Calling Cmdlet {GetType().Name}.");
        }

        /// <summary>
        /// Merges the incoming servers into the stored server list and returns pairs whose Key is
        /// the incoming server and whose Value is the stored one. Servers.json is written only when
        /// the merge reports a change.
        /// </summary>
        protected List<KeyValuePair<Server, Server>> ProcessServers(IEnumerable<Server> servers)
        {
            var processed = InstallerHelpers.ProcessIncomingServers(ServersData.Data, servers, out bool updatedFile);

            if (updatedFile)
            {
                try
                {
                    ServersData.Save();
                }
                catch (UnauthorizedAccessException e)
                {
                    // A failed save is written as an error record; the processed servers are still
                    // returned for this call.
                    UpdateService.Common.Cmdlets.Helpers.ExceptionHelpers.WriteAsErrorRecord(e, this, $"Trying to save to Servers.json");
                }
            }

            return processed;
        }

        /// <summary>
        /// Runs ProcessServers, then initializes each server that carries a credential, or every
        /// server when alwaysAuthenticate is set, each with a fresh connection bucket. Servers
        /// without a credential are returned but not initialized here.
        /// </summary>
        protected List<Server> ProcessServersWithAuthentication(IEnumerable<Server> servers, bool alwaysAuthenticate = false)
        {
            List<KeyValuePair<Server, Server>> processed = ProcessServers(servers);

            foreach (var server in processed)
            {
                if (alwaysAuthenticate || server.Key.Credential != null)
                {
                    // Authenticate with credentials or consider server public.
                    ServersCache.InitializeServer(
                        server.Value.Guid,
                        ServersCache.NewConnectionBucket(),
                        server.Key.Credential?.UserName,
                        server.Key.Credential?.GetNetworkCredential().Password,
                        false,
                        false);
                }
            }
            // Only the stored servers are returned, in the order of the processed pairs.
            return processed.Select(s => s.Value).ToList();
        }
    }
}

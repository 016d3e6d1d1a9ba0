/*
 * Support routines for the package engine. They detect a pending Windows restart from registry
 * markers and resolve or create the account a service runs under. They also create personal access
 * tokens for servers that automatic installs need, read local SQL Server instance names, validate
 * and load manifests, and filter package contexts by command type. Most take all their state as
 * arguments. The SQL instance list is the one static field: it is filled on first call and reused
 * for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Utils;
using Microsoft.Win32;
using Environment = System.Environment;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    internal static class PackageEngineHelpers
    {
        /// <summary>
        /// Filled once by GetLocalSqlInstances. An empty list still counts as filled, so later
        /// calls do not read the registry again.
        /// </summary>
        private static List<string> _localSqlInstance;

        /// <summary>
        /// Reports a pending restart when Windows has queued file renames for the next boot or the
        /// Windows Update reboot-required key exists. A found rename entry returns before the
        /// second key is opened.
        /// </summary>
        public static bool RestartRequired()
        {
            using (var sessionManagerKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager"))
            {
                if (sessionManagerKey?.GetValue("PendingFileRenameOperations") != null)
                {
                    return true;
                }

                using (var rebootRequiredKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    return rebootRequiredKey != null;
                }
            }
        }

        /// <summary>
        /// With no account resolved, SetServiceUser receives an empty string: ServiceUser becomes
        /// empty while domain and name keep their earlier values.
        /// </summary>
        public static void CreateServiceUser(bool installingService, string serviceUserSettings, EnvironmentContext environmentContext, JsonData<ClientData> clientData)
        {
            var serviceUser = GetOrCreateServiceUser(installingService, serviceUserSettings, clientData);
            SetServiceUser(environmentContext, serviceUser);
        }

        /// <summary>
        /// Precedence runs as follows: explicit settings win, then the default account if one was
        /// already created, then creating that default when a service is being installed. Otherwise
        /// the result is an empty string.
        /// </summary>
        public static string GetOrCreateServiceUser(bool installingService, string serviceUserSettings, JsonData<ClientData> clientData)
        {
            if (!string.IsNullOrWhiteSpace(serviceUserSettings))
            {
                return serviceUserSettings;
            }

            if (clientData.Data.DefaultServiceUserCreated)
            {
                return "GoCurrentUser";
            }

            if (installingService)
            {
                ServiceUserLogic.CreateDefaultServiceUserIfNecessary();

                // Saved right after creation so later calls return the default name without
                // creating the account again.
                clientData.Data.DefaultServiceUserCreated = true;
                clientData.Save();

                return "GoCurrentUser";
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits on backslashes. "DOMAIN\name" fills domain and name as given. A bare name is
        /// qualified with the local machine name, so "svc" on machine PC1 becomes "PC1\svc". Any
        /// other shape, such as two backslashes or an empty string, sets only ServiceUser.
        /// serviceUser must not be null, since Split is called on it.
        /// </summary>
        public static void SetServiceUser(EnvironmentContext environmentContext, string serviceUser)
        {
            var serviceUserSplit = serviceUser.Split('\\');

            environmentContext.ServiceUser = serviceUser;
            if (serviceUserSplit.Length == 2)
            {
                environmentContext.ServiceUserDomain = serviceUserSplit[0];
                environmentContext.ServiceUserName = serviceUserSplit[1];
            }
            else
            {
                if (serviceUserSplit.Length == 1 && !string.IsNullOrWhiteSpace(serviceUser))
                {
                    environmentContext.ServiceUser = Environment.MachineName + "\\" + serviceUser;
                    environmentContext.ServiceUserDomain = Environment.MachineName;
                    environmentContext.ServiceUserName = serviceUser;
                }
            }
        }

        /// <summary>
        /// Looks up the stored record by the package's JSON file name. A missing record or a null
        /// version query returns false.
        /// </summary>
        public static bool WasSelected(PackageContext packageContext, PackageRegistry packageRegistry)
        {
            var fileName = packageContext.Package.ToFileName("json");
            var installedPackage = packageRegistry.InstalledPackages.GetData(fileName);
            return installedPackage?.Data.Package.VersionQuery != null;
        }

        /// <summary>
        /// Lazy: the checks run as the caller enumerates, reading the token store at that moment. A
        /// server is yielded only when it is in the auth cache, requires authentication and has no
        /// stored token.
        /// </summary>
        public static IEnumerable<Guid> GetServersMissingAccessToken(List<PackageContext> packages, IPatCredentialsRepository patRepository, ServersAuthCacheService serversAuthCacheService)
        {
            // Only automatic installs with a known source server count. Distinct keeps each server
            // to one token request.
            var missingServers = packages
                .Where(p => p.Cache.CommandType == CommandType.Install && p.UpdateStrategy == UpdateStrategy.Automatic && p.ServerSourceGuid.HasValue)
                .Select(p => p.ServerSourceGuid.Value)
                .Distinct();

            foreach (var serverGuid in missingServers)
            {
                if (serversAuthCacheService.ContainsServer(serverGuid))
                {
                    if (!serversAuthCacheService.RequiresAuthentication(serverGuid))
                    {
                        continue; // When authentication is disabled in the server no need of access token
                    }

                    var accessToken = patRepository.Get(serverGuid);
                    if (accessToken == null)
                    {
                        yield return serverGuid;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the token store in the client directory. For each server still lacking a token, it
        /// asks that server for a new token valid twelve months and fetches the signed-in user. It
        /// then registers server, email and token through a second cache. All requests share one
        /// connection bucket, which is disposed after the loop.
        /// </summary>
        public static void GenerateAccessTokensForNecessaryServers(ServersCache serversCache, string clientDirectory, List<PackageContext> packages)
        {
            var patCredentialsCache = new PatServiceCredentialRepository(Path.Combine(clientDirectory, "AccessTokens.dat"));

            using (var connectionBucket = serversCache.NewConnectionBucket())
            {
                // Built over the same token store as the lookup, so registering through it stores
                // the new token where GetServersMissingAccessToken looks.
                var tempServersCache = new ServersCache(serversCache.ServersDataService.ServersData, clientDirectory, Headers.GetHeaders(), null, new ServersAuthCacheService(patCredentialsCache));

                var missingServers = GetServersMissingAccessToken(packages, patCredentialsCache, serversCache.ServersAuthCacheService);

                foreach (var serverGuid in missingServers)
                {
                    var updateServiceService = serversCache.GetClientRequired<IServerContract>(serverGuid, connectionBucket);
                    var accessToken = updateServiceService.NewToken($"Access token for {System.Net.Dns.GetHostName()}",
                        $"Access token generated on {System.Net.Dns.GetHostName()} for background service.",
                        DateTimeOffset.UtcNow.AddMonths(12));

                    var user = updateServiceService.GetMe();
                    tempServersCache.InitializeServer(serverGuid, connectionBucket, user.Email, accessToken, true, false);
                }
            }
        }

        /// <summary>
        /// Chooses the 64-bit or 32-bit registry view to match the operating system and returns the
        /// value names under the SQL Server instance-names key. A missing key leaves the cached
        /// list empty.
        /// </summary>
        public static List<string> GetLocalSqlInstances()
        {
            if (_localSqlInstance != null)
            {
                return _localSqlInstance;
            }

            // Open the registry key for SQL Server instances
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            _localSqlInstance = new List<string>();

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                using RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                if (subKey != null)
                {
                    _localSqlInstance.AddRange(subKey.GetValueNames());
                }

                return _localSqlInstance;
            }
        }

        /// <summary>
        /// Throws on the first manifest whose MinClientVersion is a higher semantic version than
        /// the running client, for example a minimum of 2.1.0 against client 2.0.5. Manifests with
        /// an empty or null minimum are skipped.
        /// </summary>
        public static void ValidateManifestMinVersion(List<Manifest> manifests)
        {
            foreach (var manifest in manifests)
            {
                if (!string.IsNullOrEmpty(manifest.MinClientVersion))
                {
                    if (SemanticVersion.Parse(manifest.MinClientVersion).CompareTo(Headers.CurrentVersion) > 0)
                    {
                        throw new MinVersionException($"Your client version is {Headers.CurrentVersion}" +
                                                      $" but the minimal version is {manifest.MinClientVersion}");
                    }
                }
            }
        }

        /// <summary>
        /// On first call, Manifest.json must already sit in the package's temporary directory. The
        /// Id is overwritten with the package's own Id, and Commands is rebuilt with
        /// case-insensitive keys so command lookups ignore case. The result is cached on the
        /// context for later calls.
        /// </summary>
        public static Manifest LoadManifest(PackageContext packageContext)
        {
            if (packageContext.Cache.Manifest != null)
            {
                return packageContext.Cache.Manifest;
            }

            var manifest = JsonData<Manifest>.DeserializeFromFile(Path.Combine(packageContext.Cache.TemporaryDirectory, "Manifest.json"));
            manifest.Id = packageContext.Package.Id;
            if (manifest.Commands != null)
            {
                manifest.Commands = new Dictionary<string, string>(manifest.Commands, StringComparer.InvariantCultureIgnoreCase);
            }

            packageContext.Cache.Manifest = manifest;
            return manifest;
        }

        /// <summary>
        /// Parameter requests are finalized only when something is to be installed. With Install
        /// null or empty, Cache is not touched.
        /// </summary>
        public static void FinalizeParameters(InstallInstruction installInstruction)
        {
            if (installInstruction.Install != null && installInstruction.Install.Count > 0)
            {
                installInstruction.Cache.ParameterRequests.ForEach(x => x.FinalizeParameters());
            }
        }

        /// <summary>
        /// Deferred: each context is tested when the result is enumerated, against its command type
        /// at that moment.
        /// </summary>
        public static IEnumerable<PackageContext> FilterByCommands(IEnumerable<PackageContext> contexts, params CommandType?[] commands)
        {
            return contexts.Where(c => commands.Contains(c.Cache.CommandType));
        }

        /// <summary>
        /// The complement of FilterByCommands for the same command list, also evaluated on
        /// enumeration.
        /// </summary>
        public static IEnumerable<PackageContext> FilterByNotInCommands(IEnumerable<PackageContext> contexts, params CommandType?[] commands)
        {
            return contexts.Where(c => !commands.Contains(c.Cache.CommandType));
        }
    }
}

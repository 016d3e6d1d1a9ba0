/*
 * Merges server and installer descriptions from installer metadata into the shared ServersData and
 * InstallersData registries, and reads them back. ProcessIncomingServers matches each incoming
 * server to a stored ServerInstance, registering new ones, and returns copies of the stored
 * entries. ProcessMetadata uses those copies to rewrite the metadata's server list and to link the
 * installer to their Guids. Both report whether the registries were changed, and
 * UpdateInstallerInfo does the same for name and description edits.
 */
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Client.Common.Installer
{
    public class InstallerHelpers
    {
        /// <summary>
        /// Returns true when a server was registered, the installer was added or a server Guid was
        /// newly linked to it; replacing installerMetadata.Servers alone does not count. An
        /// existing installer's Name and Description are not touched here.
        /// </summary>
        public static bool ProcessMetadata(InstallerMetadata installerMetadata, InstallersData installersData, ServersData serversData)
        {
            if (installerMetadata.Servers == null)
            {
                installerMetadata.Servers = new List<InstallerMetadataServer>();
            }

            var changesMade = false;

            var servers = ProcessIncomingServers(serversData, installerMetadata.Servers, out changesMade);

            // The metadata now holds copies of the stored entries, so a server that arrived
            // without a Guid carries the Guid it was matched or registered under; entries with no
            // Guid, Host or Url are dropped.
            installerMetadata.Servers = servers.Select(s => s.Value).ToList();

            // Without an installer Guid, the servers are still registered but linked to no
            // installer.
            if (installerMetadata.Guid != null)
            {
                var installer = installersData.Installers.FirstOrDefault(i => i.Guid == installerMetadata.Guid);

                if (installer == null)
                {
                    installer = new Models.Installer
                    {
                        Guid = installerMetadata.Guid.Value,
                        Name = installerMetadata.Name,
                        Description = installerMetadata.Description
                    };

                    changesMade = true;

                    installersData.Installers.Add(installer);
                }

                // Links by Guid only and skips Guids already listed, so repeated calls with the
                // same metadata add no duplicates.
                foreach (var server in servers)
                {
                    if (!installer.Servers.Contains(server.Value.Guid))
                    {
                        changesMade = true;

                        installer.Servers.Add(server.Value.Guid);
                    }
                }
            }


            return changesMade;
        }


        /// <summary>
        /// Returns one pair per kept incoming server, in input order: the incoming object as Key
        /// and a new TServer copied from the matched or newly added ServerInstance as Value.
        /// changesMade is true only if a ServerInstance was added; a null sequence yields an empty
        /// list.
        /// </summary>
        public static List<KeyValuePair<TServer, TServer>> ProcessIncomingServers<TServer>(ServersData serversData, IEnumerable<TServer> servers, out bool changesMade)
            where TServer : IServerInstance, new()
        {
            changesMade = false;

            var serverKeyValues = new List<KeyValuePair<TServer, ServerInstance>>();

            if (servers == null)
            {
                return new List<KeyValuePair<TServer, TServer>>();
            }

            foreach (var server in servers)
            {
                ServerInstance serverInstance = null;

                // The first branch that applies sets the match rule. Guid plus Host matches Guid,
                // UseSsl, Host, Port and Identity. Guid plus Url matches Guid and Url, and Guid
                // alone matches Guid. Without a Guid, Url is tried, then Host with UseSsl, Port
                // and Identity.
                if (server.Guid != Guid.Empty && !string.IsNullOrWhiteSpace(server.Host))
                {
                    serverInstance = serversData.Servers.FirstOrDefault(s => s.Guid == server.Guid &&
                                                        s.UseSsl == server.UseSsl &&
                                                        string.Equals(s.Host, server.Host, StringComparison.CurrentCultureIgnoreCase) &&
                                                        s.Port == server.Port &&
                                                        s.Identity == server.Identity);
                }
                else if (server.Guid != Guid.Empty && !string.IsNullOrWhiteSpace(server.Url))
                {
                    // Url comparison ignores case and trailing slashes, so stored "a/b/" equals
                    // incoming "A/B".
                    serverInstance = serversData.Servers.FirstOrDefault(s => s.Guid == server.Guid &&
                                                                             string.Equals(s.Url?.TrimEnd('/'), server.Url.TrimEnd('/'),
                                                        StringComparison.InvariantCultureIgnoreCase));
                }
                else if (server.Guid != Guid.Empty && string.IsNullOrWhiteSpace(server.Host) && string.IsNullOrEmpty(server.Url))
                {
                    serverInstance = serversData.Servers.FirstOrDefault(s => s.Guid == server.Guid);
                }
                else if (!string.IsNullOrEmpty(server.Url))
                {
                    serverInstance = serversData.Servers.FirstOrDefault(s => string.Equals(s.Url?.TrimEnd('/'), server.Url.TrimEnd('/'),
                                                                         StringComparison.InvariantCultureIgnoreCase));
                }
                else if (!string.IsNullOrWhiteSpace(server.Host))
                {
                    serverInstance = serversData.Servers.FirstOrDefault(s => s.UseSsl == server.UseSsl &&
                                                                             string.Equals(s.Host, server.Host, StringComparison.CurrentCultureIgnoreCase) &&
                                                                             s.Port == server.Port &&
                                                                             s.Identity == server.Identity);
                }
                

                // An unmatched server is kept only if it has a Host or Url to register, so a
                // Guid-only entry that matches nothing is dropped.
                if (serverInstance != null || !string.IsNullOrWhiteSpace(server.Host) || !string.IsNullOrWhiteSpace(server.Url))
                {
                    if (serverInstance == null)
                    {
                        changesMade = true;

                        // A new record keeps the incoming Guid or gets a fresh one, and its Port
                        // is set to 0 whenever a Url is present, even if Host and Port were also
                        // given.
                        serverInstance = new ServerInstance
                        {
                            Guid = server.Guid == Guid.Empty ? Guid.NewGuid() : server.Guid,
                            Name = server.Name,
                            Url = server.Url,
                            Host = server.Host,
                            Identity = server.Identity,
                            Port = string.IsNullOrWhiteSpace(server.Url) ? server.Port : 0,
                            UseSsl = server.UseSsl
                        };

                        serversData.Servers.Add(serverInstance);
                    }

                    serverKeyValues.Add(new KeyValuePair<TServer, ServerInstance>(server, serverInstance));
                }
            }

            // Values come from the stored instance, so a generated Guid or a zeroed Port flows
            // back to the caller, who gets a new object rather than the registry's ServerInstance.
            return serverKeyValues.Select(s =>
            {
                var clone = new TServer
                {
                    Guid = s.Value.Guid,
                    Url = s.Value.Url,
                    Host = s.Value.Host,
                    Identity = s.Value.Identity,
                    Name = s.Value.Name,
                    Port = s.Value.Port,
                    UseSsl = s.Value.UseSsl
                };

                return new KeyValuePair<TServer, TServer>(s.Key, clone);
            }
                ).ToList();
        }


        /// <summary>
        /// This is a lazy iterator that yields stored servers in ServersData order, not in the
        /// installer's link order. Linked Guids with no stored server are skipped, and an unknown
        /// installer yields nothing.
        /// </summary>
        public static IEnumerable<ServerInstance> GetServerInstancesForInstaller(Guid installerGuid, InstallersData installersData,
            ServersData serversData)
        {
            var installer = installersData.Installers.FirstOrDefault(i => i.Guid == installerGuid);

            if (installer == null)
            {
                yield break;
            }

            var serverGuids = installer.Servers.ToArray();

            foreach (var server in serversData.Servers)
            {
                if (serverGuids.Contains(server.Guid))
                {
                    yield return server;
                }
            }
        }


        /// <summary>
        /// Returns false both for an unknown installer, which is not added, and when Name and
        /// Description already match. The fields use ordinal, case-sensitive comparison, so a
        /// change of case alone counts as a change.
        /// </summary>
        public static bool UpdateInstallerInfo(InstallerDetails installerDetails, InstallersData installersData)
        {
            var installer = installersData.Installers.FirstOrDefault(i => i.Guid == installerDetails.Guid);

            if (installer == null)
            {
                return false;
            }

            var changesMade = false;

            if (installer.Description != installerDetails.Description)
            {
                installer.Description = installerDetails.Description;

                changesMade = true;
            }

            if (installer.Name != installerDetails.Name)
            {
                installer.Name = installerDetails.Name;

                changesMade = true;
            }

            return changesMade;
        }
    }
}

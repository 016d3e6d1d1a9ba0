/*
 * Stores, generates or removes the credential the client service uses for one server. Process
 * picks a single action by precedence: -Generate, then -Remove, then a supplied -Credential,
 * otherwise only a warning. Token lookups and removals go through a PatServiceCredentialRepository
 * backed by AccessTokens.dat in the client directory. SavePassword writes a user name and secret
 * through a fresh ServersCache whose auth service uses that same repository. Any exception is
 * reported as an error record and the cmdlet stops.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Security;
using System.IO;
using System.Collections.Generic;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat;
using MelriVik.GoCurrent.Common.Servers.Authentication.Pat.Services;
using MelriVik.GoCurrent.Common.Servers.Authentication.ServersAuthCache.Services;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;
using MelriVik.UpdateService.Common.Rest;
using Server = MelriVik.GoCurrent.Client.Management.Models.Server;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsCommon.Set, "ClientServiceAccessToken")]
    public class SetClientServiceAccessToken : BaseCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Server { get; set; }

        [Parameter()]
        public PSCredential Credential { get; set; }

        [Parameter()]
        public SwitchParameter Generate { get; set; }

        [Parameter()]
        public SwitchParameter Remove { get; set; }

        [Parameter()]
        public SwitchParameter Force { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            try
            {
                Process();
            }
            catch (Exception ex)
            {
                ExceptionHelpers.WriteAsErrorRecord(ex, this, nameof(SetClientServiceAccessToken));
                StopProcessing();
            }
        }

        private void Process()
        {
            if (Generate.IsPresent)
            {
                // Authenticates with the given credential first. If the server then reports no
                // client authentication, the cmdlet warns and returns without touching the token
                // store.
                var serverId = ProcessServersWithAuthentication(new List<Server>() { new Server() { Url = Server, Credential = Credential } }, true).First().Guid;

                if (!ServersCache.ServersAuthCacheService.IsAuthenticated(serverId))
                {
                    WriteWarning($"Access token was not generated, \"{Server}\" does not have client authentication enabled.");
                    return;
                }

                GenerateAccessTokenEx(serverId);
            }
            else if (Remove.IsPresent)
            {
                // Removal only needs the server's Guid, so the server is resolved without
                // authentication and without a credential.
                var server = ProcessServers(new List<Server>() { new Server() { Url = Server } }).First().Value;
                GetPatService().Remove(server.Guid);
            }
            else if (Credential != null)
            {
                // The server is resolved with the credential before the user name and plain-text
                // password are passed to SavePassword under its Guid.
                var serverId = ProcessServersWithAuthentication(new List<Server>() { new Server() { Url = Server, Credential = Credential } }, false).First().Guid;
                SavePassword(serverId, Credential.UserName, Credential.GetNetworkCredential().Password);
            }
            else
            {
                WriteWarning("No access token has been set because no credentials were provided.");
            }
        }

        /// <summary>
        /// Creates a new server-side token for this machine and stores it with the account's email
        /// as the user name. An existing token is kept unless -Force is present. The token's name
        /// and description include the local host name, and it expires twelve months after the
        /// current UTC time.
        /// </summary>
        public void GenerateAccessTokenEx(Guid serverId)
        {
            IServerContract serverClient = ServersCache.GetClientRequired<IServerContract>(serverId, ServersCache.NewConnectionBucket());

            // Check if a access token already exists
            if (GetPatService().Get(serverId) != null)
            {
                // Overwriting? We need the force switch in this case
                if (!Force.IsPresent)
                {
                    WriteWarning($"An access token already exists. To generate a new one, use the -{nameof(Force)} option.");
                    return;
                }
            }

            // Create our authToken (and save we just created)
            DateTimeOffset expiryDate = DateTimeOffset.UtcNow.AddMonths(12);
            var authToken = serverClient.NewToken($"Access token for {Dns.GetHostName()}", $"Access token generated on {Dns.GetHostName()} for background service.", expiryDate);

            // Query for the username of the associated token
            UserDto me = serverClient.GetMe();
            // The token itself is stored as the password, keyed by the server Guid and paired with
            // the email returned by GetMe.
            SavePassword(serverId, me.Email, authToken);
        }

        /// <summary>
        /// Builds its own ServersCache, whose auth service reads and writes the AccessTokens.dat
        /// repository, then initializes the server with the given user name and secret.
        /// </summary>
        public void SavePassword(Guid serverId, string userName, string password)
        {
            var serversCache = new ServersCache(ServersData, ClientDirectory, Headers.GetHeaders(), null, GetAuthService());
            serversCache.InitializeServer(serverId, serversCache.NewConnectionBucket(), userName, password, true, false);
        }

        private ServersAuthCacheService GetAuthService()
        {
            return new ServersAuthCacheService(GetPatService());
        }

        private PatServiceCredentialRepository GetPatService()
        {
            // A new repository object is created on each call, but every call points at the same
            // file, so Get, Remove and the auth service share the stored tokens.
            return new PatServiceCredentialRepository(Path.Combine(ClientDirectory, "AccessTokens.dat"));
        }   
    }
}

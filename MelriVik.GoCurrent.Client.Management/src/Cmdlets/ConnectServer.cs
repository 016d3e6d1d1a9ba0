/*
 * Logs in to the given servers, or to the default server when none are given, with an optional
 * credential that can be remembered. Each login goes through the shared ServersCache. Failures are
 * written as PowerShell error records instead of being thrown, and the first failure stops the
 * remaining logins.
 */
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;
using System;
using System.Linq;
using System.Management.Automation;
using System.Net;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsCommunications.Connect, "Server", DefaultParameterSetName = ParameterSetDefault)]
    public class ConnectServer : BaseCmdlet
    {
        /// <summary>
        /// In the Default set no Credential is bound, so Login passes a null user name and
        /// password.
        /// </summary>
        private const string ParameterSetDefault = "Default";
        private const string ParameterSetCredential = "Credential";

        [Parameter]
        [Alias( "Servers")]
        public Server[]? Server { get; set; }

        [Parameter(ParameterSetName = ParameterSetCredential)]
        [Alias("Remember")]
        public SwitchParameter RememberCredential { get; set; } = false;

        [Parameter(Mandatory = true, ParameterSetName = ParameterSetCredential)]
        public PSCredential? Credential { get; set; }

        protected override void BeginProcessing()
        {
            base.BeginProcessing();

            if (Server != null && Server.Any())
            {
                // Servers that carry their own credential are initialized by
                // ProcessServersWithAuthentication first. Login then runs for every server with
                // the cmdlet's Credential.
                var servers = ProcessServersWithAuthentication(Server, false).Select(s => s.Guid);
                foreach (var server in servers)
                {
                    if (new RestClientWrapper<bool>(() => Login(server)).WriteAsErrorRecordIfError(this))
                    {
                        // If there is an error no need to continue to next server.
                        return;
                    }
                }
            }
            else
            {
                // Taken when -Server is missing or an empty array.
                IServerInstance server = ServersCache.GetServerOrDefault();
                new RestClientWrapper<bool>(() => Login(server.Guid)).WriteAsErrorRecordIfError(this);
            }
        }

        private bool Login(Guid server)
        {
            // NetworkCredential is used here only to read the SecureString password as plain text.
            string? password = Credential == null
                ? null
                : new NetworkCredential(string.Empty, Credential.Password).Password;

            if (!ServersCache.InitializeServer(server,
                ServersCache.NewConnectionBucket(),
                Credential?.UserName,
                password,
                RememberCredential.IsPresent, true))
            {
                // When InitializeServer returns false, the token is refreshed with another fresh
                // connection bucket instead.
                ServersCache.UpdateToken(server, ServersCache.NewConnectionBucket());
            }

            return true; //Always return true for not set a $FALSE as retun value
        }
    }
}

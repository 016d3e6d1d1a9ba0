/*
 * Implements the server contract over WCF, where only server info and ping are carried. Each of
 * those two gets a channel from the connection bucket's WCF provider and runs a single call
 * through Execute. The sign-in, token, user and Microsoft settings members throw
 * NotImplementedException, so code that needs them has to use the REST implementation of the
 * contract.
 */
using System;
using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Contracts;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class WcfServerClient : IServerContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IWcfServerInstance _serverInstance;

        public WcfServerClient(IWcfServerInstance serverInstance, ConnectionBucket connectionBucket)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
        }

        public ServerInfo GetServerInfo()
        {
            // The channel is obtained outside the try block, so failures while getting it are not
            // turned into a null result.
            var channel = _connectionBucket.GetProvider<IWcfConnectionProvider>()
                .GetChannel<IUpdateContract>(_serverInstance);
            try
            {
                var serverInfo = channel.Execute(c => c.GetServerInfo());
                // Only Version, RedirectUrl and ServerId are copied from the WCF reply into the
                // shared model.
                return new ServerInfo
                {
                    Version = serverInfo.Version,
                    RedirectUrl = serverInfo.RedirectUrl,
                    ServerId = serverInfo.ServerId
                };
            }
            catch (ActionNotSupportedException)
            {
                // A server without the GetServerInfo operation makes WCF raise
                // ActionNotSupportedException. That case yields null, so callers must handle a
                // missing result.
                return null;
            }
        }
        
        public void Ping()
        {
            // Uses the IConnectionContract channel rather than IUpdateContract; any failure in the
            // call propagates to the caller.
            _connectionBucket.GetProvider<IWcfConnectionProvider>().GetChannel<IConnectionContract>(_serverInstance)
                             .Execute(c => c.Ping());
        }
        
        public LoginDto LoginWithMicrosoft(string token)
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }

        public void AddBearerToken(string token)
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }

        public MicrosoftSettingsDto GetMicrosoftSettings()
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }
        
        public string NewToken(string name, string description, DateTimeOffset expirationDate)
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }

        public UserDto GetMe()
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }
        
        public LoginDto LoginWithPersonalToken(string token, string username)
        {
            throw new NotImplementedException("This method is not supported on Wcf");
        }
    }
}

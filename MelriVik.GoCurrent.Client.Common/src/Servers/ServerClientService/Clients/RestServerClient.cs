/*
 * Implements the server contract over REST. Each public method builds a request, calls the
 * matching async operation on one of two generated clients, and blocks on Result, so callers get a
 * synchronous API. Both clients are created on first use from the HttpClient and base address that
 * the connection bucket's REST provider gives for the same server instance. After that they are
 * cached in fields. Bearer tokens are handed to that provider rather than to the cached clients.
 */
using System;
using System.Threading;
using AutoMapper;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket.Interfaces;
using MelriVik.GoCurrent.Common.Servers.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;
using MelriVik.UpdateService.Common.Rest;

namespace MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Clients
{
    public class RestServerClient : IServerContract
    {
        private readonly ConnectionBucket _connectionBucket;
        private readonly IMapper _mapper;
        private readonly IRestServerInstance _serverInstance;
        /// <summary>
        /// Created on the first access to ClientRestClient and reused afterwards; only Ping goes
        /// through it.
        /// </summary>
        private ClientRestClient _clientRestClient;
        private RestClient _restClient;

        public RestServerClient(IRestServerInstance serverInstance, ConnectionBucket connectionBucket, IMapper mapper)
        {
            _serverInstance = serverInstance;
            _connectionBucket = connectionBucket;
            _mapper = mapper;
        }

        private ClientRestClient ClientRestClient
        {
            get
            {
                // Built once from the provider's HttpClient, whose BaseAddress becomes the
                // client's base URL string; the cached instance keeps the HttpClient it was given.
                if (_clientRestClient == null)
                {
                    var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
                    _clientRestClient = new ClientRestClient(httpClient.BaseAddress.ToString(), httpClient);
                }

                return _clientRestClient;
            }
        }

        private RestClient RestClient
        {
            get
            {
                // Same lazy pattern as ClientRestClient, with its own field and instance; every
                // member here except Ping uses this client.
                if (_restClient == null)
                {
                    var httpClient = _connectionBucket.GetProvider<IRestConnectionProvider>().GetHttpClient(_serverInstance);
                    _restClient = new RestClient(httpClient.BaseAddress.ToString(), httpClient);
                }

                return _restClient;
            }
        }
        
        public ServerInfo GetServerInfo()
        {
            // Result blocks until the call finishes, and a failed call surfaces as an
            // AggregateException wrapping the original error. The REST DTO is then converted to
            // the shared ServerInfo model through AutoMapper.
            var serverInfo = RestClient.GetServerInfoAsync(CancellationToken.None).Result;

            return _mapper.Map<ServerInfo>(serverInfo);
        }

        public MicrosoftSettingsDto GetMicrosoftSettings()
        {
            return RestClient.GetMicrosoftSettingsAsync(CancellationToken.None).Result;
        }

        public string NewToken(string name, string description, DateTimeOffset expirationDate)
        {

            return RestClient.NewTokenAsync(new PersonalTokenDto
            {
                Name = name,
                Description = description,
                ExpirationDate = expirationDate
            }, CancellationToken.None).Result;
        }

        public UserDto GetMe()
        {
            return RestClient.GetMeAsync(CancellationToken.None).Result;
        }

        public void Ping()
        {
            // The reply value is discarded; waiting on Result only serves to make a failed ping
            // throw here.
            _ = ClientRestClient.PingAsync(CancellationToken.None).Result;
        }

        public LoginDto LoginWithMicrosoft(string token)
        {
            var tokenDto = new TokenDto
            {
                Token = token
            };
            
            return RestClient.MicrosoftSignInAsync(tokenDto, CancellationToken.None).Result;
        }

        public LoginDto LoginWithPersonalToken(string username, string token)
        {
            return RestClient.AuthenticateTokenAsync(username, token, CancellationToken.None).Result;
        }

        public void AddBearerToken(string token)
        {
            // The token goes to the connection provider for this server instance, not to the
            // cached clients directly.
            _connectionBucket.GetProvider<IRestConnectionProvider>().AddToken(_serverInstance, token);
        }
    }
}

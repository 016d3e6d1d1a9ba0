/*
 * Extension methods that look up a contract's registered details in a ContractDetailsFactory and
 * pass them to ChannelHelper.Create. One takes an explicit host, port, SSL flag and identity, the
 * other a server instance. A null options argument is first replaced by an empty
 * ClientCreationOptions.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public static class ClientExtensionMethods
    {
        public static IChannelWrapper<TContract> Create<TContract>(this ContractDetailsFactory contractDetailsFactory,
            string host, int port,
            bool useSsl, string identity,
            ClientCreationOptions options = null) where TContract : class
        {
            options = options ?? new ClientCreationOptions();
            var contractDetails = contractDetailsFactory.GetContractDetails<TContract>();
            
            return ChannelHelper.Create(host, port,  useSsl, identity, contractDetails, options);
        }

        public static IChannelWrapper<TContract> Create<TContract>(this ContractDetailsFactory contractDetailsFactory,
            IWcfServerInstance serverInstance, 
            ClientCreationOptions options = null) where TContract : class
        {

            options = options ?? new ClientCreationOptions();
            var contractDetails = contractDetailsFactory.GetContractDetails<TContract>();
            
            // The options are unpacked here and rebuilt inside ChannelHelper, and the null
            // replacement above keeps these reads from throwing.
            return ChannelHelper.Create(serverInstance, contractDetails, options.Instance, options.Headers, options.ServiceNameOverwrite);
        }
    }
}

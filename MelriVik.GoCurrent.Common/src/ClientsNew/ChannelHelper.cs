/*
 * Builds WCF client channels for a registered contract. The server-instance overload packs its
 * optional arguments into ClientCreationOptions and forwards to the host/port overload. That
 * overload either hands off to the contract's test delegate or builds a binding, address, endpoint
 * and channel factory, then wraps the factory with the given headers.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public static class ChannelHelper
    {
        public static IChannelWrapper<TContract> Create<TContract>(
            IWcfServerInstance serverInstance,
            ContractDetails<TContract> contractDetails,
            object instance = null,
            Dictionary<string, string> headers = null,
            string serviceNameOverwrite = null) where TContract : class
        {
            var options = new ClientCreationOptions
            {
                Instance = instance,
                Headers = headers,
                ServiceNameOverwrite = serviceNameOverwrite,
            };

            return Create(serverInstance.Host, serverInstance.Port, serverInstance.UseSsl, serverInstance.Identity,contractDetails, options);
        }

        public static IChannelWrapper<TContract> Create<TContract>(
            string host, int port,
            bool useSsl, string identity,
            ContractDetails<TContract> contractDetails,
            ClientCreationOptions options = null) where TContract : class
        {
            // A TestOverwrite delegate replaces all channel building; it receives the contract,
            // host, port and SSL flag, but not the identity or the options.
            if (contractDetails.TestOverwrite != null)
            {
                return contractDetails.TestOverwrite(new ContractDetailsTestPayload<TContract>
                {
                    ContractDetails = contractDetails,
                    Server = host,
                    Port = port,
                    UseSsl = useSsl,
                });
            }

            var binding = WcfUtil.GetBinding(contractDetails.BindingType, contractDetails.FileTransfer, false, useSsl);
            
            // A non-null override replaces the registered service name in the address.
            var serviceName = options?.ServiceNameOverwrite ?? contractDetails.ServiceName;

            var address = WcfUtil.GetAddress(contractDetails.BindingType, host, port, serviceName, useSsl);

            EndpointAddress endpointAddress;
            ChannelFactory<TContract> factory;
            // A non-blank identity becomes a DNS endpoint identity, which WCF compares with the
            // identity the server presents; a blank or null identity uses the plain address.
            if(!string.IsNullOrWhiteSpace(identity)){
                var endpointIdentity = EndpointIdentity.CreateDnsIdentity(identity);
                endpointAddress = new EndpointAddress(new Uri(address), endpointIdentity);
            }
            else{
                endpointAddress = new EndpointAddress(address);
            }

            // A callback instance needs a duplex factory that wraps it in an InstanceContext;
            // without one, a plain ChannelFactory is built.
            if(options?.Instance != null){
                factory = new DuplexChannelFactory<TContract>(new InstanceContext(options.Instance), binding, endpointAddress);
            }
            else{
                factory = new ChannelFactory<TContract>(binding, endpointAddress);
            }

            
            return new ChannelWrapper<TContract>(factory, options?.Headers);
        }
    }
}

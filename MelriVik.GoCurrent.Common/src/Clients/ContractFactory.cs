using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelriVik.GoCurrent.Common.Clients
{
    /// <summary>
    /// Maps each registered contract type to the binding and default service name used to build
    /// channels for it.
    /// </summary>
    public class ContractFactory2 : IContractFactory
    {
        private readonly Dictionary<Type, ChannelEntryNew> _channels = new Dictionary<Type, ChannelEntryNew>();

        /// <summary>
        ///     Register a contract with it helper objects that will allow us to created a channel when needed.
        /// </summary>
        /// <typeparam name="TContract">Contract type.</typeparam>
        /// <param name="binding">Binding we can use to call the service.</param>
        /// <param name="serviceName">Service name if needed.</param>
        public void RegisterContract<TContract>(Binding binding, string serviceName) where TContract : class
        {
            // Registering the same contract again replaces the earlier entry.
            _channels[typeof(TContract)] = new ChannelEntryNew {ServiceName = serviceName, Binding = binding, Type = typeof(TContract)};
        }

        public bool ContainsContract<TContract>()
        {
            return _channels.ContainsKey(typeof(TContract));
        }

        public IChannelWrapper<TContract> Create<TContract>(string host, int port, string serviceName = null, object instance = null,
            Dictionary<string, string> headers = null)
            where TContract : class
        {
            Type type = typeof(TContract);

            if (!_channels.ContainsKey(type))
            {
                // Create cannot work without the binding that registration supplies, so an
                // unregistered contract is rejected.
                throw new InvalidProgramException($"Contract has not been registered {type}.");
            }

            // Only null falls back to the registered name; an empty string is passed through as
            // given.
            if (serviceName == null)
            {
                serviceName = _channels[type].ServiceName;
            }

            // The address scheme follows the binding type. The false argument is passed the same
            // way for every contract.
            var endpointAddress = new EndpointAddress(WcfUtil.GetAddress(_channels[type].Binding.GetType(), host, port, serviceName, false));

            ChannelFactory<TContract> factory;
            // A callback instance makes this a duplex channel that calls back into that instance;
            // without one a plain one-way factory is used.
            if (instance != null)
            {
                factory = new DuplexChannelFactory<TContract>(new InstanceContext(instance), _channels[type].Binding, endpointAddress);
            }
            else
            {
                factory = new ChannelFactory<TContract>(_channels[type].Binding, endpointAddress);
            }

            // The wrapper builds the channel from the factory and releases both on Dispose.
            return new ChannelWrapper<TContract>(factory, headers);
        }
    }

    internal class ChannelEntryNew
    {
        public Type Type { get; set; }
        public string ServiceName { get; set; }
        public Binding Binding { get; set; }
    }
}

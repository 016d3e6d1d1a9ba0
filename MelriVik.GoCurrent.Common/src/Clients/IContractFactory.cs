/*
 * Declares a registry of contract types, each tied to a binding and a service name, and a way to
 * create wrapped channels to a host and port.
 */
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace MelriVik.GoCurrent.Common.Clients
{
    public interface IContractFactory
    {
        bool ContainsContract<TContract>();

        /// <summary>
        /// The service name, instance and headers are optional and default to null.
        /// </summary>
        IChannelWrapper<TContract> Create<TContract>(string host, int port, string serviceName = null, object instance = null, Dictionary<string, string> headers = null) where TContract : class;

        void RegisterContract<TContract>(Binding binding, string serviceName) where TContract : class;
    }
}

/*
 * Describes one WCF contract for ChannelHelper: its type, binding type, service name,
 * file-transfer flag and an optional test delegate. The two-parameter subclass fixes the binding
 * type from its TBinding argument.
 */
using System;
using System.ServiceModel.Channels;
using MelriVik.GoCurrent.Common.Clients;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public class ContractDetails<TContract> : IContractDetails where TContract : class
    {
        public Type ContractType => typeof(TContract);
        public virtual Type BindingType { get; set; }
        public string ServiceName { get; set; }
        public bool FileTransfer { get; set; }

        public Func<ContractDetailsTestPayload<TContract>, IChannelWrapper<TContract>> TestOverwrite { get; set; }
    }

    public class ContractDetails<TContract, TBinding> : ContractDetails<TContract>
        where TContract : class where TBinding : Binding, new()
    {
        /// <summary>
        /// Reads always return TBinding; the inherited setter still stores a value, but this getter
        /// ignores it.
        /// </summary>
        public override Type BindingType => typeof(TBinding);
    }

    public class ContractDetailsTestPayload<TContract> where TContract : class
    {
        public ContractDetails<TContract> ContractDetails { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public bool UseSsl{ get; set; }
    }
}

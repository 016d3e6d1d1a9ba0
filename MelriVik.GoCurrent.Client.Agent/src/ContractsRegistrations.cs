/*
 * Builds a contract factory that knows a single contract, the isolated agent contract over a
 * named-pipe binding with service name Agent; IsolatedAgentProcess replaces that name with GO-
 * plus its own name when it connects.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Common.ClientsNew;

namespace MelriVik.GoCurrent.Client.Agent
{
    public class ContractsRegistrations
    {
        public static ContractDetailsFactory RegisterContracts()
        {
            var factory = new ContractDetailsFactory();

            factory.RegisterContract<IIsolatedAgentContract>(new ContractDetails<IIsolatedAgentContract, NetNamedPipeBinding>
            {
                ServiceName = "Agent"
            });

            return factory;
        }
    }
}

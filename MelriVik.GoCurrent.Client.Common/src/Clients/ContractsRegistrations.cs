/*
 * Builds a contract factory that registers two service contracts, each bound over named pipes and
 * given a service name, "ClientService" for the client service contract and "Agent" for the
 * isolated agent contract.
 */
using MelriVik.GoCurrent.Client.Common.Contracts;
using MelriVik.GoCurrent.Common.ClientsNew;
using System.ServiceModel;

namespace MelriVik.GoCurrent.Client.Common.Clients
{
    public class ContractsRegistrations
    {
        /// <summary>
        /// Creates a new factory on each call, so callers that register more contracts on the
        /// result do not affect one another.
        /// </summary>
        public static ContractDetailsFactory RegisterContracts()
        {
            var factory = new ContractDetailsFactory();
            factory.RegisterContract<IClientServiceContract>(new ContractDetails<IClientServiceContract, NetNamedPipeBinding>
                                                             {
                                                                 ServiceName = "ClientService" });
            factory.RegisterContract<IIsolatedAgentContract>(new ContractDetails<IIsolatedAgentContract, NetNamedPipeBinding>
                                                             {
                                                                 ServiceName = "Agent" });
            return factory;
        }
    }
}

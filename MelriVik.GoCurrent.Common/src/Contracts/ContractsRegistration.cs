/*
 * Creates a ContractDetailsFactory with four contracts registered, all on NetTcpBinding, each
 * under its own service name. Every contract except IUpdateContract sets FileTransfer, which
 * ChannelHelper passes to WcfUtil.GetBinding, and each service name becomes part of the address.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.ClientsNew;

namespace MelriVik.GoCurrent.Common.Contracts
{
    public static class ContractsRegistration
    {
        public static ContractDetailsFactory RegisterContracts()
        {
            var contractDetailsFactory = new ContractDetailsFactory();

            contractDetailsFactory.RegisterContract(
                new ContractDetails<IUpdateContract, NetTcpBinding>() { ServiceName = "Updates" });

            contractDetailsFactory.RegisterContract(
                new ContractDetails<IFileContract, NetTcpBinding>() { ServiceName = "Files", FileTransfer = true });

            contractDetailsFactory.RegisterContract(
                new ContractDetails<Clients.IConnectionContract, NetTcpBinding>()
                    { ServiceName = "Connection", FileTransfer = true });

            contractDetailsFactory.RegisterContract(
                new ContractDetails<ITelemetryContract, NetTcpBinding>()
                    { ServiceName = "Telemetry", FileTransfer = true });

            // Each call returns a new, independent factory.
            return contractDetailsFactory;
        }
    }
}

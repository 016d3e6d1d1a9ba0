using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    /// <summary>
    /// Methods the parent invokes on the isolated agent (callback side of IIsolatedAgentContract).
    /// </summary>
    public interface IIsolatedAgentCallback
    {
        /// <summary>
        /// One-way: the agent reports back through IIsolatedAgentContract.InstallReport and then
        /// exits, so it never answers this call.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Install(PackageContext packageContext, CommandType commandType, AgentPayload payload);

        [OperationContract(IsOneWay = true)]
        void Cancel();

        [OperationContract]
        string TestSimulation(string value);
    }
}

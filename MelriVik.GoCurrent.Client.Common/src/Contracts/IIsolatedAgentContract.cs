/*
 * Declares a session-based duplex WCF contract in which a caller authenticates with a secret, then
 * asks for an install with a package context, command and payload, asks for shutdown, or echoes a
 * test value. Results come back through IIsolatedAgentCallback. Install and Shutdown are one-way
 * and return before the work is done.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Contracts
{
    [ServiceContract(SessionMode = SessionMode.Required,CallbackContract = typeof(IIsolatedAgentCallback))]
    public interface IIsolatedAgentContract
    {
        [OperationContract]
        bool Authenticate(string secret);

        [OperationContract(IsOneWay = true)]
        void Shutdown();

        [OperationContract(IsOneWay = true)]
        void Install(PackageContext packageContext, CommandType commandType, AgentPayload payload);

        [OperationContract]
        string Testing(string value);
    }
}

/*
 * A minimal WCF contract with a single Ping operation that returns a bool.
 */
using System.ServiceModel;

namespace MelriVik.GoCurrent.Common.Clients
{
    [ServiceContract]
    public interface IConnectionContract
    {
        [OperationContract]
        bool Ping();
    }
}

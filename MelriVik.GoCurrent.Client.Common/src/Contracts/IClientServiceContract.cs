using System.ServiceModel;

namespace MelriVik.GoCurrent.Client.Common.Contracts
{
    /// <summary>
    /// Service provided by the UpdateService to clients (eg. the UI).
    /// </summary>
    [ServiceContract]
    public interface IClientServiceContract
    {
        /// <summary>
        /// Instructs the UpdateService to request a check for updates from the MasterService.
        /// </summary>
        [OperationContract]
        void RequestCheckForUpdates();
    }
}

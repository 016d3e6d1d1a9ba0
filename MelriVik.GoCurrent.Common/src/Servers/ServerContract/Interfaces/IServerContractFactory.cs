using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Interfaces;


namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces {
    /// <summary>
    /// The type parameter is covariant, so a factory of a derived contract can stand in for one of
    /// its base contract.
    /// </summary>
    public interface IServerContractFactory<out TContract> {
        /// <summary>
        /// Gets a value indicating whether the specified key operation is supported
        /// </summary>
        /// <param name="serverInstance"></param>
        /// <returns>True if the specified key can be connected too, otherwise false.</returns>
        bool IsServerSupported(IServerInstance serverInstance);

        /// <summary>
        /// Builds the contract client for the entry, drawing connections from the given bucket.
        /// </summary>
        TContract GetInstance(IServerInstance serverInstance, ConnectionBucket.ConnectionBucket connectionBucket);
    }
}

namespace MelriVik.GoCurrent.Common.Servers.Interfaces {
    /// <summary>
    /// Defines a method to get server information from connection configuration.
    /// </summary>
    public interface IServerInstance : IWcfServerInstance, IRestServerInstance {
        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        string Name { get; set; }
    }
}

namespace MelriVik.GoCurrent.Common.Servers.Interfaces {
    /// <summary>
    /// A server entry reached through host, port, SSL flag and identity rather than a single URL.
    /// </summary>
    public interface IWcfServerInstance : IServerInstanceBase {
        /// <summary>
        /// Gets or sets the host of the connection.
        /// </summary>
        string Host { get; set; }

        /// <summary>
        /// Gets or sets the port of the connection.
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Gets or sets the use ssl value used in the connection.
        /// </summary>
        bool UseSsl { get; set; }

        /// <summary>
        /// Gets or sets the identity of the connection.
        /// </summary>
        string Identity { get; set; }
    }
}

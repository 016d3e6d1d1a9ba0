using System;

namespace MelriVik.GoCurrent.Common.Servers.Interfaces {
    /// <summary>
    /// Defines a method to get server base information from connection configuration.
    /// </summary>
    public interface IServerInstanceBase {
        /// <summary>
        /// Gets or sets the guid of the connection.
        /// </summary>
        Guid Guid { get; set; }
    }
}

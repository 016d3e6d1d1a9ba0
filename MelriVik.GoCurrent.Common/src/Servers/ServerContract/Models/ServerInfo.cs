using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Models
{
    /// <summary>
    /// What a server tells about itself, whichever way it was asked.
    /// </summary>
    public class ServerInfo
    {
        public string Name { get; set; }
        public Guid ServerId { get; set; }
        public string Version { get; set; }
        public string RedirectUrl { get; set; }

        /// <summary>
        /// How clients sign in to the server.
        /// </summary>
        public List<AuthenticationTypeEnum> AuthenticationType { get; set; }
    }
}

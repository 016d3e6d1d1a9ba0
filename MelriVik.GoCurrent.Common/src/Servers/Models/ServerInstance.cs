using System;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.GoCurrent.Common.Servers.Models
{
    /// <summary>
    /// A server the client knows, as saved in Servers.json: reached by Url (REST) or by Host and
    /// Port (WCF).
    /// </summary>
    public class ServerInstance : IServerInstance
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string Identity { get; set; }
    }
}

/*
 * Describes a server: name, id, version, redirect URL, a SaaS flag, and two lists of
 * AuthenticationTypeEnum values, one for clients and one for servers.
 */
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;

namespace MelriVik.GoCurrent.Common.Models
{
    public class ServerInfoDto
    {
        public string Name { get; set; }
        public Guid ServerId { get; set; }
        public string Version { get; set; }
        public string RedirectUrl { get; set; }
        public bool IsSaaSInstance { get; set; }
        public List<AuthenticationTypeEnum> ClientAuthenticationType { get; set; }
        public List<AuthenticationTypeEnum> ServerAuthenticationType { get; set; }
    }
}

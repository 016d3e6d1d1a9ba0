/*
 * Optional settings for ChannelHelper: a service name override, a duplex callback instance and
 * headers.
 */
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.ClientsNew
{
    public class ClientCreationOptions
    {
        public string ServiceNameOverwrite { get; set; }
        public object Instance { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }
}

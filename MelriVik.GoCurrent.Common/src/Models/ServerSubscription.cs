/*
 * Identifies a server subscription by Guid and name, with a source host and port.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class ServerSubscription
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string SourceHost { get; set; }
        
        public int SourcePort { get; set; }
    }
}

/*
 * Plain data holder for an installer's name, identifier, description and server identifiers; the
 * server list starts empty, not null.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Client.Common.Models
{
    public class Installer
    {
        public string Name { get; set; }

        public Guid Guid { get; set; }

        public string Description { get; set; }

        public List<Guid> Servers { get; set; } = new List<Guid>();
    }
}

/*
 * Holds PackageVersion lists keyed by string in Packages, a Deleted list, the source server name
 * and Guid, a timestamp, client and server versions, and an IsDelta flag. Both collections start
 * empty when the object is built with new.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Models
{
    [Serializable]
    public class SourceList {
        public Dictionary<string, List<PackageVersion>> Packages { get; set; }= new Dictionary<string, List<PackageVersion>>();

        public List<PackageVersion> Deleted { get; set; } = new List<PackageVersion>();

        public string ServerName { get; set; }
        public Guid ServerGuid { get; set; }
        public bool IsDelta { get; set; }
        public DateTime Timestamp { get; set; }
        public string ClientVersion { get; set; }
        public string ServerVersion { get; set; }
    }
}

using MelriVik.GoCurrent.Common.Interfaces;
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Models
{
    /// <summary>
    /// A package version as listed by a server.
    /// </summary>
    public class PackageVersion : IPackageVersion
    {
        /// <summary>
        /// Parsed lazily from Version on first GetVersion. Changing Version afterwards does not
        /// refresh it.
        /// </summary>
        private SemanticVersion _version;

        public PackageVersion()
        {
        }

        // Name for display purposes
        public string Name { get; set; }

        // Client uses to cache
        public string Id { get; set; }

        public string Version { get; set; }

        public string NormalizedVersion { get; set; }

        // If true, this is an instance of the package in the parent folder
        public bool Instance { get; set; }

        // If true, always go find the dependency - do not only use installed versions
        public bool AlwaysUpdateDependencies { get; set; }

        public string Hash { get; set; }
        public DateTime DateTime { get; set; }

        // If set - always replace the current package with the current one - good for requires-restart packages, and check subargs if still the same
        public string SubstituteFor { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is never null on new objects.
        /// </summary>
        public List<Dependency> Dependencies { get; set; } = new List<Dependency>();
        
        public SemanticVersion GetVersion()
        {
            if (this._version == null)
            {
                this._version = SemanticVersion.Parse(this.Version);
            }

            return this._version;
        }
    }
}

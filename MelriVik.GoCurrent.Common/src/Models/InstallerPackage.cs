/*
 * Describes a package entry of an installer: package id, version query string, suggested instance
 * name, optional update strategy, description and index.
 */
using System;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Models
{
    public class InstallerPackage
    {
        public string PackageId { get; set; }
        public string VersionQuery { get; set; }
        public string InstanceNameSuggestion { get; set; }
        public UpdateStrategy? UpdateStrategy {get;set;}
        public string Description { get; set; }
        
        public int Index { get; set; }

        /// <summary>
        /// Parses VersionQuery anew on each call, with no cached copy like the one Dependency
        /// keeps.
        /// </summary>
        public VersionQuery GetVersionQuery()
        {
            return SemanticVersioning.VersionQuery.Parse(VersionQuery);
        }
    }
}

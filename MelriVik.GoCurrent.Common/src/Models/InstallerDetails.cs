/*
 * Describes an installer by Guid, name and description, with lists of InstallerPackage and
 * InstallerInstruction entries; neither list is initialized, so both start null.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Models
{
    public class InstallerDetails
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
        
        public List<InstallerPackage> Packages { get; set; }
        
        public List<InstallerInstruction> Instructions { get; set; }
    }
}

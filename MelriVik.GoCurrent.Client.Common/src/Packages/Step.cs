/*
 * Entity-style classes for a stored install instruction, where an instruction holds Steps. Each
 * step names a package, an optional instance, a version query, a removal flag and an Index, and
 * owns key/value Arguments. Steps and arguments carry both a reference to their parent and the
 * parent's Guid key.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
   public class InstallInstructionServerDb
    {
        public Guid InstallInstructionId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ICollection<Step>  Steps { get; set; }

    }

    public class Step
    {
        public Guid InstallInstructionStepId { get; set; }
        public string PackageId { get; set; }
        public string InstanceName { get; set; }
        public string VersionQuery { get; set; }
        public ICollection<Arguments> Arguments { get; set; }
        public bool Remove { get; set; }
        public int Index { get; set; }
        public InstallInstruction InstallInstruction { get; set; }
        public Guid InstallInstructionId { get; set; }
    }

    public class Arguments
    {
        public Guid InstallInstructionStepId { get; set; }
        public Guid ArgumentGuid { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public Step Step { get; set; }

    }
}

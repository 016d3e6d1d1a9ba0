/*
 * Holds two identifiers: an int InstallerInstructionId and a Guid InstallInstructionId.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class InstallerInstruction
    {
        public int InstallerInstructionId { get; set; }
        public Guid InstallInstructionId { get; set; }
    }
}

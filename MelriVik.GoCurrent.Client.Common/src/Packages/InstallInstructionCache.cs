/*
 * Plain data holder with no behaviour: three lists of package contexts, parameter requests,
 * instance directories to remove, a system context and a file path; no list is initialized here.
 */
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public class InstallInstructionCache
    {
        public string FilePath { get; set; }
        public List<PackageContext> PackageWithAction { get; set; }
        public List<PackageContext> AlreadyInstalledPackages { get; set; }
        public List<PackageContext> ResolvedPackages { get; set; }
        public List<ParameterRequest> ParameterRequests { get; set; }
        public List<string> RemoveInstanceDirectories { get; set; }
        public PackageContext SystemContext { get; set; }

    }
}

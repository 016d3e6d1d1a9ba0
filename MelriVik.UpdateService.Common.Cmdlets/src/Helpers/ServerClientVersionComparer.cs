/*
 * Warns when the loaded client and server cmdlet assemblies differ in version. Compare finds each
 * assembly in the current AppDomain by name prefix and reads the product version from its file. It
 * then compares the GetFront values of the two versions, returning warning text on a mismatch and
 * null otherwise. HasRun is set only when both assemblies are found.
 */
using System;
using System.Diagnostics;
using System.Linq;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.UpdateService.Common.Cmdlets.Helpers
{
    public class ServerClientVersionComparer
    {
        public static bool HasRun { get; set; } = false;

        public static string Compare()
        {
            var clientVersion = GetAssemblyVersion("MelriVik.UpdateService.Client");
            if (clientVersion == null) return null;

            var serverVersion = GetAssemblyVersion("MelriVik.UpdateService.Server");
            if(serverVersion == null) return null;

            HasRun = true;

            if (serverVersion.GetFront() != clientVersion.GetFront())
            {
                return $"Server and client cmdlets version mismatch. You may receive some unexpected results. " +
                       $"Server cmdlets version: {serverVersion}, client cmdlets version: {clientVersion}";
            }
            return null;
        }

        private static SemanticVersion GetAssemblyVersion(string namespaceName)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.FullName.StartsWith(namespaceName, StringComparison.InvariantCultureIgnoreCase));
            if (assembly == null)
            {
                return null;
            }

            // Text after the first space of ProductVersion is dropped before parsing, and the
            // version is read from the file at Location.
            return SemanticVersion.Parse(FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion.Split(' ')[0]);
        }
    }
}

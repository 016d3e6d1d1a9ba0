/*
 * Compares the versions of the loaded client and server cmdlet assemblies and returns a warning
 * text when they disagree.
 */
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

#nullable enable
namespace MelriVik.GoCurrent.Client.Management.Helpers
{
    public static class ServerClientVersionComparer
    {
        /// <summary>
        /// Set only when both assemblies were found and compared.
        /// </summary>
        public static bool HasRun { get; set; }
        public static string? Compare()
        {
            SemanticVersion? clientVersion = GetAssemblyVersion("MelriVik.UpdateService.Client");
            if (clientVersion is null)
            {
                return null;
            }

            SemanticVersion? serverVersion = GetAssemblyVersion("MelriVik.UpdateService.Server.Cmdlets");
            if (serverVersion is null)
            {
                return null;
            }
            
            HasRun = true;
            // Only the GetFront part of each version is compared, and any difference there
            // produces the warning.
            if (serverVersion.GetFront() != clientVersion.GetFront())
            {
                return "Server and client cmdlets version mismatch. You may receive some unexpected results. " +
                    $"Server cmdlets version: {serverVersion}, client cmdlets version: {clientVersion}";
            }

            return null;
        }

        private static SemanticVersion? GetAssemblyVersion(string namespaceName)
        {
            // Takes the first loaded assembly whose full name starts with the given prefix,
            // ignoring case.
            Assembly? assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.FullName?.StartsWith(namespaceName,
                    StringComparison.InvariantCultureIgnoreCase) == true);
            if (assembly is null)
            {
                return null;
            }

            // Only the first space-separated token of the product version is parsed, e.g. "2.1.0
            // abc" gives "2.1.0".
            return SemanticVersion.Parse(FileVersionInfo.GetVersionInfo(assembly.Location)!
                .ProductVersion!.Split(' ')[0]);
        }
    }
}

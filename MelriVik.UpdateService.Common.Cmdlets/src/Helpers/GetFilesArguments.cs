/*
 * Carries one file-download request to GetFileHelpers: the package and version, the source file,
 * the output directory or output path, and the server.
 */
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.Interfaces;

namespace MelriVik.UpdateService.Common.Cmdlets.Helpers
{
    public class GetFilesArguments
    {
        public string PackageId { get; set; }
        public SemanticVersion Version { get; set; }
        public string FilePath { get; set; }
        public string OutputDir { get; set; }
        /// <summary>
        /// This path is checked only when OutputDir is empty and FilePath is set.
        /// </summary>
        public string OutputPath { get; set; }
        public IServerInstance Server { get; set; }
    }
}

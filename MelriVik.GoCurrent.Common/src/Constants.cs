using System.IO;
using System.Linq;

namespace MelriVik.GoCurrent.Common
{
    public static class Constants
    {
        /// <summary>
        /// Root of the temporary folders of this client, under the user's temp folder.
        /// </summary>
        public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "MelriVik.GoCurrent");

        /// <summary>
        /// Creates (if needed) and returns the folder made of the parts under TempRoot.
        /// </summary>
        public static string TempDir(params string[] parts)
        {
            var dir = Path.Combine(new[] { TempRoot }.Concat(parts).ToArray());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Path of a file in TempRoot; the folder is created.
        /// </summary>
        public static string TempPath(string fileName)
        {
            return Path.Combine(TempDir(), fileName);
        }
    }
}

/*
 * Wraps the Windows shell routine PathRelativePathTo to express one absolute path relative to
 * another, and finds the directory of the running assembly from its code base URI.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace MelriVik.Modules.Forms
{
    internal class Helpers
    {
        // Import dll to get relative paths
        [DllImport("shlwapi.dll", SetLastError = true)]
        private static extern int PathRelativePathTo(
               StringBuilder pszPath,
               string pszFrom,
               int dwAttrFrom,
               string pszTo,
               int dwAttrTo);

        /// <summary>
        /// Win32 file attribute values telling the shell routine whether each path is a directory
        /// or a file.
        /// </summary>
        private const int FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const int FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Current directory of running assembly
        /// </summary>
        public static string GetCurrentAssemblyDirectory()
        {
            var uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // Unescaping turns %20 back into spaces, and the URI's forward slashes become
            // backslashes before the file name is cut off, leaving the assembly's folder.
            return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path).Replace("/", "\\"));
        }

        /// <summary>
        /// Returns a relative path from a second absolute path.
        /// </summary>
        public static string GetRelativePath(string fromPath, string toPath)
        {
            int fromAttr = GetPathAttribute(fromPath);
            int toAttr = GetPathAttribute(toPath);

            // 260 characters is the Windows MAX_PATH buffer size the routine expects.
            StringBuilder path = new StringBuilder(260);
            // Example: from the existing directory C:\a\b to C:\a\c\f.txt the result is
            // ..\c\f.txt; a zero return, as for paths on different drives, becomes an
            // ArgumentException.
            if (PathRelativePathTo(
                   path,
                   fromPath,
                   fromAttr,
                   toPath,
                   toAttr) == 0)
            {
                throw new ArgumentException("Paths must have a common prefix");
            }
            return path.ToString();
        }

        // Helper function
        private static int GetPathAttribute(string path)
        {
            // The disk is checked first, so for existing paths the answer does not depend on a
            // trailing separator.
            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
            {
                return FILE_ATTRIBUTE_DIRECTORY;
            }

            FileInfo fi = new FileInfo(path);
            if (fi.Exists)
            {
                return FILE_ATTRIBUTE_NORMAL;
            }

            // A non-existing path counts as a directory if it ends in "/" or a backslash.
            if (path.EndsWith("/") || path.EndsWith("\\"))
            {
                return FILE_ATTRIBUTE_DIRECTORY;
            }
            
            return FILE_ATTRIBUTE_NORMAL;
        }
    }
}

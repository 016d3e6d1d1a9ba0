/*
 * Clears leftovers from an installation directory tree: directories that hold no files, and lock
 * files that are no longer held open. Every method returns quietly when its directory is missing,
 * and failed deletes are swallowed so a later pass can try again. RemoveEmptyDirectories and
 * RemoveReleasedLocks go only one level down into the given directory.
 */
using System.IO;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class DirectoryCleanupHelpers
    {
        public static void RemoveEmptyDirectory(string dir)
        {
            if (!Directory.Exists(dir))
                return;

            // Walks every file and subdirectory below dir; the first real file stops the method,
            // so a tree made only of empty folders is deleted as a whole.
            foreach (var dirFile in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
            {
                if (File.Exists(dirFile))
                {
                    return;
                }
            }

            try
            {
                Directory.Delete(dir, true);
            }
            catch
            {
                //Top level dir, was probably was empty, or it will be cleand up in next cycle
            }
        }

        /// <summary>
        /// Checks each immediate child separately; dir itself is kept even when everything below it
        /// goes.
        /// </summary>
        public static void RemoveEmptyDirectories(string dir)
        {
            if(!Directory.Exists(dir))
                return;

            foreach (var installedPackageDir in Directory.EnumerateDirectories(dir, "*", SearchOption.TopDirectoryOnly))
            {
                RemoveEmptyDirectory(installedPackageDir);
            }
        }

        /// <summary>
        /// Covers lock files directly in installedDir and in each immediate subdirectory, not
        /// deeper.
        /// </summary>
        public static void RemoveReleasedLocks(string installedDir)
        {
            if (!Directory.Exists(installedDir))
                return ;

            RemoveReleasedLocksInDir(installedDir);

            foreach (var installedPackageDir in Directory.EnumerateDirectories(installedDir, "*", SearchOption.TopDirectoryOnly))
            {
                RemoveReleasedLocksInDir(installedPackageDir);
            }
        }

        private static void RemoveReleasedLocksInDir(string dir)
        {
            foreach (var lockFile in Directory.EnumerateFiles(dir, "*.lock", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(lockFile);
                }
                catch
                {
                    //Lock file is used, no worries just go to next dir.
                }
            }
        }

        /// <summary>
        /// False covers both a missing directory and a failed delete; a recursive delete that fails
        /// part way can leave some content already removed.
        /// </summary>
        public static bool TryDeleteDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return false;
            }

            try
            {
                Directory.Delete(dir, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

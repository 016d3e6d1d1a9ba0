/*
 * Removes temporary files and directories in three ways. RemoveFileIfExists handles one path and
 * passes errors to the caller. RemoveWhatsPossible clears one directory and logs errors file by
 * file. CleanOldTempDirectories deletes expired subdirectories of a temp root and writes errors to
 * the console.
 */
using System;
using System.IO;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Common.Utils
{
    public class TempFileHelpers
    {
        /// <summary>
        /// Accepts either a directory, deleted with its contents, or a file; null, blank or missing
        /// paths do nothing, and delete failures are thrown.
        /// </summary>
        public static void RemoveFileIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                return;
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Files are deleted one at a time so a locked file is logged and skipped instead of
        /// stopping the rest; the final directory delete then fails silently if anything remains.
        /// </summary>
        public static void RemoveWhatsPossible(string dir)
        {
            if (!Directory.Exists(dir))
                return;

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch(Exception e)
                {
                    Log.Instance.Error(e);
                }
            }

            try
            {
                Directory.Delete(dir, true);
            }
            catch
            {
            }
        }

        public static void CleanOldTempDirectories(string tempDir, TimeSpan expirationTime)
        {
            if (!Directory.Exists(tempDir))
                return;

            foreach (var d in Directory.GetDirectories(tempDir))
            {
                try
                {
                    var info = new DirectoryInfo(d);
                    // For example, with a one-day expiration a subdirectory last written two days
                    // ago is deleted and one written an hour ago is kept.
                    if (info.LastWriteTimeUtc < DateTime.UtcNow - expirationTime)
                    {
                        info.Delete(true);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to remove " + d + ": " + e.Message);
                }
            }
        }
    }
}

/*
 * Deletes package files that no installed package needs, in two passes. Registry file lists whose
 * name-derived hash matches no installed package are removed first. The surviving lists are read
 * as PackageFile entries, and the hashes of those marked Store become the keep set for the file
 * storage directory, whose unreferenced files are removed the same way. Empty directories and the
 * local source list cache folder are cleared afterwards.
 */
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.ExtensionMethods;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    public static class PackageCleanup
    {
        public static void FileCleanUp(PackageRegistry packageRegistry, bool enableDeleteAll, string fileStorageDirectory, int fileCleanupIntervalDays = 60)
        {
            // The filters are lazy, so the file-list deletions happen only when the next pass
            // enumerates them with ToList.
            var notInstalledFileLists = FilterNotInstalledFileLists(packageRegistry.GetAllInstalled().Select(i => i.Package.Hash).ToList(), EnumerateFileList(packageRegistry.FileListDir), enableDeleteAll, fileCleanupIntervalDays);

            var packageFiles = GetPackageFiles(notInstalledFileLists);

            packageFiles = packageFiles.Where(p => p.Store);

            var notInstalledFiles = FilterNotInstalledFileLists(packageFiles.Select(p => p.Hash).ToList(), EnumerateFileList(fileStorageDirectory), enableDeleteAll, fileCleanupIntervalDays);

            notInstalledFiles.DummyIterate();

            DirectoryCleanupHelpers.RemoveEmptyDirectories(packageRegistry.FileListDir);

            DirectoryCleanupHelpers.RemoveEmptyDirectories(fileStorageDirectory);

            DirectoryCleanupHelpers.TryDeleteDirectory(Path.Combine(packageRegistry.Directory, "SourceListCache", "_local_"));
        }


        public static IEnumerable<string> EnumerateFileList(string dir)
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                yield return f;
            }
        }


        /// <summary>
        /// Yields the files to keep: those whose name-derived hash is in installedHashes, and
        /// unreferenced ones too recent to delete. An unreferenced file is deleted when
        /// enableDeleteAll is set or when it was last accessed at least cleanUpDays ago. With 60
        /// days, a file untouched for 61 days is deleted and one read 10 days ago is kept. Files
        /// ending in .part, and names that fail conversion, are skipped: they are neither deleted
        /// nor yielded.
        /// </summary>
        public static IEnumerable<string> FilterNotInstalledFileLists(IList<string> installedHashes, IEnumerable<string> files, bool enableDeleteAll, int cleanUpDays = 60)
        {
            foreach (var file in files)
            {
                if (file.EndsWith(".part"))
                {
                    continue;
                }

                string hash;
                try
                {
                    hash = HashHelpers.GetBase64Encoded(HashHelpers.ConvertHexFilenameToBytes(file));
                }
                catch (Exception e)
                {
                    Log.Instance.Error(e, "Error while converting filename to hash: " + file + ".");
                   
                    continue;
                }

                if (!installedHashes.Contains(hash))
                {
                    if (!enableDeleteAll)
                    {
                        DateTime lastAccessDate = File.GetLastAccessTime(file);

                        if ((DateTime.Now - lastAccessDate).TotalDays >= cleanUpDays)
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            yield return file;
                        }
                    }
                    else
                    {
                        File.Delete(file);
                    }

                    continue;
                }

                yield return file;
            }
        }


        public static IEnumerable<PackageFile> GetPackageFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var packages = JsonData<List<PackageFile>>.DeserializeFromFile(path, false, false);

                foreach(var package in packages)
                {
                    yield return package;
                }
                
            }
        }
    }
}

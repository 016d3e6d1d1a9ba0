/*
 * Reads a package's Manifest.json straight out of a zip archive, and turns a Manifest into
 * lowercased file-name lists that get special handling. GetManifestFromZipFile extracts the
 * manifest to a temp file, deserializes it and then deletes the copy. GetSpecialFilesFromManifest
 * builds two lists, prefetch and store, and seeds each with the manifest file itself.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Common.Configs
{
    public class ManifestHelpers
    {
        public static Manifest GetManifestFromZipFile(string path)
        {
            // The ZipArchive owns the opened file stream, so disposing the archive also closes the
            // file.
            using (ZipArchive archive = new ZipArchive(File.OpenRead(path), ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Name is only the file part of the entry, so a Manifest.json inside a
                    // subfolder also matches; the comparison is case-sensitive and the first match
                    // wins.
                    if (entry.Name == "Manifest.json")
                    {
                        var file = Constants.TempPath(Path.GetRandomFileName());
                        entry.ExtractToFile(file);
                        try
                        {
                            return JsonData<Manifest>.DeserializeFromFile(file, false, false);
                        }
                        finally
                        {
                            File.Delete(file);
                        }
                    }
                }
            }

            // When no entry is named Manifest.json, the caller gets null rather than an exception.
            return null;
        }

        public static SpecialManifestFiles GetSpecialFilesFromManifest(Manifest manifest)
        {
            var prefetchList = new System.Collections.Generic.List<string>
            {
                "Manifest.json".ToLower()
            };

            var storeList = new System.Collections.Generic.List<string>
            {
                "Manifest.json".ToLower()
            };

            if (manifest.Commands.ContainsKey("Remove"))
            {
                // Only the script part before the first colon is stored, e.g.
                // "Package.psm1:Invoke-Remove" adds "package.psm1".
                storeList.Add(manifest.Commands["Remove"].Split(':')[0].ToLower());
            }

            try
            {
                prefetchList.AddRange(manifest.PrefetchFiles.Select(f => f.ToLower()));
                storeList.AddRange(manifest.StoreFiles.Select(f => f.ToLower()));
            }
            catch (FileNotFoundException ex)
            {
                throw new Exceptions.ManifestValidationError($"Could not find file \"{ex.FileName}\" in package.");
            }

            return new SpecialManifestFiles
            {
                Prefetch = prefetchList,
                Store = storeList
            };
        }
    }

    public class SpecialManifestFiles
    {
        public System.Collections.Generic.List<string> Prefetch { get; set; }
        public System.Collections.Generic.List<string> Store { get; set; }
    }
}

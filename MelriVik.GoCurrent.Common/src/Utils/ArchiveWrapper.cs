/*
 * Wraps a ZIP archive opened from a file path so callers can test for, list and extract entries
 * without handling ZipArchive themselves. The constructor opens the file in a mode matching the
 * archive mode and hands the stream to ZipArchive, which then owns it; Dispose closes both.
 * ArchiveEntry objects from EnumerateEntries point into the open archive, so they can be used only
 * until the wrapper is disposed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Utils
{
    public class ArchiveWrapper : IDisposable
    {
        private readonly ZipArchive _archive;

        public ArchiveWrapper(string archivePath, ZipArchiveMode mode)
        {
            // Read opens an existing file and fails if it is missing, Update opens or creates it,
            // and Create replaces any existing file; the Create default also covers values outside
            // these three.
            var fileMode = FileMode.Create;
            switch (mode)
            {
                case ZipArchiveMode.Create:
                    fileMode = FileMode.Create;
                    break;
                case ZipArchiveMode.Read:
                    fileMode = FileMode.Open;
                    break;
                case ZipArchiveMode.Update:
                    fileMode = FileMode.OpenOrCreate;
                    break;
            }
            var f = File.Open(archivePath, fileMode);

            try
            {
                _archive = new ZipArchive(f, mode);
            }
            catch
            {
                // A file that is no zip would otherwise stay open and locked.
                f.Dispose();
                throw;
            }
        }

        public bool ExtractToFile(string inArchivePath, string destPath)
        {
            // GetEntry looks up the full path inside the archive, for example "bin/app.dll", not
            // the file name alone.
            var entry = _archive.GetEntry(inArchivePath);

            if (entry == null)
            {
                return false;
            }

            // Without an overwrite flag this throws IOException when destPath already exists.
            entry.ExtractToFile(destPath);

            return true;
        }

        public bool Exists(string inArchivePath)
        {
            return _archive.GetEntry(inArchivePath) != null;
        }

        /// <summary>
        /// Yields full paths lazily; directory entries appear too, with a trailing slash.
        /// </summary>
        public IEnumerable<string> EnumerateFileList()
        {
            foreach (var entry in _archive.Entries)
            {
                yield return entry.FullName;
            }
        }

        public IEnumerable<ArchiveEntry> EnumerateEntries()
        {
            foreach (var entry in _archive.Entries)
            {
                yield return new ArchiveEntry(entry);
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }

    public class ArchiveEntry
    {
        private readonly ZipArchiveEntry _entry;
        public string Path
        {
            get { return _entry.FullName; }
        }

        public string Name
        {
            // Empty for directory entries, whose full name ends in a slash.
            get { return _entry.Name; }
        }

        public ArchiveEntry(ZipArchiveEntry entry)
        {
            _entry = entry;
        }

        public void ExtractToFile(string destPath)
        {
            _entry.ExtractToFile(destPath);
        }
    }
}

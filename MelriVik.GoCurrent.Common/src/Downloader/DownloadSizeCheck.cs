/*
 * Checks that free disk space covers a set of package files before they are fetched. Compressed
 * sizes of all files count against the storage drive. The size of files that have a destination
 * counts against the destination drive. Files are collected through AddFiles as the caller
 * enumerates them. CheckSize sums the two totals and compares them with DriveInfo free space,
 * merging them when both paths share a root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Common.Downloader
{
    public class DownloadSizeCheck
    {
        /// <summary>
        /// This list is filled only while the sequence returned by AddFiles is enumerated, and
        /// ClearFiles replaces it.
        /// </summary>
        private List<PackageFile> _files;
        public string FilesDestination;
        public string FilesStorage;

        protected DownloadSizeCheck() { }

        public DownloadSizeCheck(string filesStorage) {
            FilesStorage = filesStorage;
            _files = new List<PackageFile>();
        }

        /// <summary>
        /// Only throws on shortage; with no destination set only the storage drive is checked.
        /// </summary>
        public bool CheckSize() {
            // GetDirectoryRoot gives a root such as C:\ in the form GetTotalFreeSpace compares
            // against drive names.
            var driveName = Directory.GetDirectoryRoot(FilesStorage);
            var storageSize = FilesSizeStorage();

            if (!string.IsNullOrEmpty(FilesDestination)) {
                var driveNameDestination = Directory.GetDirectoryRoot(FilesDestination);
                var destinationSize = FilesSizeDestination();

                // Example: 2 GB compressed in storage and 5 GB at a destination on the same root
                // need 7 GB free on that root. On different roots, each drive needs only its own
                // share.
                if (string.Equals(driveNameDestination, driveName, StringComparison.OrdinalIgnoreCase)) {
                    // if storage and destination is on the same drive, check if both can be stored within the available space.
                    AssertEnoughSpaceOnDrive(driveNameDestination, destinationSize + storageSize);
                }
                else {
                    // If storage and destination is on a separate drive, check each drive for its own files
                    AssertEnoughSpaceOnDrive(driveName, storageSize);
                    AssertEnoughSpaceOnDrive(driveNameDestination, destinationSize);
                }
            }
            else {
                AssertEnoughSpaceOnDrive(driveName, storageSize);
            }

            // A shortage throws DiskSpaceException, so this never returns false.
            return true;
        }

        public void AssertEnoughSpaceOnDrive(string drivePath, long size) {
            var totalFreeSpace = GetTotalFreeSpace(drivePath);
            if (size > totalFreeSpace) {
                throw new DiskSpaceException("Not enough space on drive \"" + drivePath + "\" to store the files.\n" +
                                                       "Drive \"" + drivePath + "\" has \"" + FormatBytes(totalFreeSpace) + "\" available, " +
                                                       "where \"" + FormatBytes(size) + "\" is required.");
            }
        }

        public virtual long GetTotalFreeSpace(string driveName) {
            foreach (var drive in DriveInfo.GetDrives())
                if (drive.IsReady && drive.Name.Equals(driveName, StringComparison.OrdinalIgnoreCase))
                    return drive.AvailableFreeSpace;

            // Returns -1 when no ready drive has that name, so AssertEnoughSpaceOnDrive then
            // throws for any size of zero or more.
            return -1;
        }

        /// <summary>
        /// This is a lazy iterator: nothing is recorded until the result is enumerated, and
        /// enumerating it twice records each file twice.
        /// </summary>
        public virtual IEnumerable<PackageFile> AddFiles(IEnumerable<PackageFile> files) {
            foreach (var file in files) {
                _files.Add(file);
                yield return file;
            }
        }

        public virtual long FilesSizeStorage() {
            long size = 0;
            foreach (var file in _files) {
                size += file.CompressedSize;
            }
            return size;
        }

        public virtual long FilesSizeDestination() {
            long size = 0;
            
            foreach (var file in _files) {
                // Files without a destination are only stored, so they take no destination space.
                if (string.IsNullOrEmpty(file.Destination)) continue;
                size += file.Size;
            }

            return size;
        }

        /// <summary>
        /// Divides by 1024 while the value is at least 1024, moving one suffix up each time. For
        /// example, 1536 takes one step to 1.5 and gives "1.5 KB", while 500 stays "500 B".
        /// </summary>
        public string FormatBytes(long bytes) {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            double dblSByte = bytes;
            double dblBytes = bytes;

            for (i = 0; i < suffix.Length && dblBytes >= 1024; i++, dblBytes /= 1024) {
                dblSByte = dblBytes / 1024.0;
            }
            return string.Format("{0:0.##} {1}", dblSByte, suffix[i]);
        }

        public void ClearFiles()
        {
            _files = new List<PackageFile>();
        }

        public void SetFilesDestination(string filesDestination)
        {
            FilesDestination = filesDestination;
        }

        public string GetFilesDestination()
        {
            return FilesDestination;
        }
    }
}

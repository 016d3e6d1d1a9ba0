/*
 * Prepares and runs file downloads for cmdlets. ValidateOutputFiles checks each request's target
 * before anything is fetched: it deletes existing targets when force is set and otherwise stops at
 * the first clash. DownloadFiles creates a parent and a child PowerShell progress bar that share
 * the writeProgress callback. It then queues each request's DownloadRequests on the downloader
 * under the request's package id and blocks until ProgressBarHelpers finishes showing the
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.UpdateService.Common.Cmdlets.Helpers
{
    public static class GetFileHelpers
    {
        public static void ValidateOutputFiles(List<GetFilesArguments> requests, bool force)
        {
            foreach (var request in requests)
            {
                // OutputDir wins. OutputPath is checked only when OutputDir is empty and FilePath
                // is not blank, so a request with neither is skipped.
                if (!string.IsNullOrEmpty(request.OutputDir))
                {
                    if (force)
                    {
                        // Deletion happens here, before any download starts.
                        DeleteFileOrDirectory(request.OutputDir);
                    }
                    else if (Directory.Exists(request.OutputDir) || File.Exists(request.OutputDir))
                    {
                        // With force off nothing is deleted, and the first existing target stops
                        // the whole validation.
                        throw new IOException($"Directory already exists {request.OutputDir}.");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(request.FilePath))
                {
                    if (force)
                    {
                        DeleteFileOrDirectory(request.OutputPath);
                    }
                    else if (Directory.Exists(request.OutputPath) || File.Exists(request.OutputPath))
                    {
                        throw new IOException($"File already exists {request.OutputPath}.");
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a path to either a file or a directory, removes directories recursively, and
        /// does nothing for a path that does not exist.
        /// </summary>
        private static void DeleteFileOrDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static void DownloadFiles(Func<GetFilesArguments, IEnumerable<DownloadRequest>> getRequests, List<GetFilesArguments> requests, Action<ProgressRecord> writeProgress, MelriVik.GoCurrent.Common.Downloader.Downloader downloader)
        {
            var downloadProgressRecord = new ProgressRecord(1, "Downloading packages", "Starting...");
            // The remove callback marks the record Completed before writing it, and that record
            // type is what makes PowerShell clear the bar.
            var downloadProgress = new CmdletProgressBar(downloadProgressRecord, writeProgress, progressRecord =>
            {
                progressRecord.RecordType = ProgressRecordType.Completed;
                writeProgress(progressRecord);
            });

            // Id 2 with ParentActivityId 1 nests this bar under the overall bar.
            var subDownloadProgressRecord = new ProgressRecord(2, "Downloading packages", "Starting...")
            {
                ParentActivityId = 1,
            };
            var subDownloadProgress = new CmdletProgressBar(subDownloadProgressRecord, writeProgress, progressRecord =>
            {
                progressRecord.RecordType = ProgressRecordType.Completed;
                writeProgress(progressRecord);
            });


            // This runs before any request is queued on the downloader.
            ProgressBarHelpers.UpdateProgressBarsInitial(downloader, downloadProgress, subDownloadProgress).Wait();

            foreach (var getFileArgument in requests)
            {
                var downloadRequests = getRequests(getFileArgument);
                // getRequests may return null to skip a request.
                if (downloadRequests != null)
                {
                    downloader.Add(downloadRequests, getFileArgument.PackageId);
                }
            }

            // Blocks until the download progress display completes.
            ProgressBarHelpers.ShowDownloadProgressBars(downloader, downloadProgress, subDownloadProgress, false).Wait();
        }
    }
}

/*
 * Keeps the latest source list for one server in memory and in a cache directory of JSON files
 * named by timestamp. Update either merges a delta into the cached full list or takes a full list
 * as is, then saves it and deletes older files. GetSourceList returns the in-memory copy, loading
 * the newest file with a valid timestamp name the first time it is needed. One static lock guards
 * loading, updating and saving across all instances.
 */
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.AppData;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Utils;
using System;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class SourceListService
    {
        public static readonly SemanticVersion ReDownloadVersion = SemanticVersion.Parse("1.0.3");
        private static readonly object CacheLock = new object();

        public const string SourceListCacheDirName = "SourceListCache";
        public const string DateTimeFileNameFormat = "yyyy-MM-dd-HH-mm-ss";
        public const string LocalDirName = "_local_";
        private readonly string _cacheDir;
        private SourceList _sourceList;

        public SourceListService(string directory, string serverName, int serverPort)
        {
            _cacheDir = Path.Combine(directory, SourceListCacheDirName, serverName, serverPort.ToString());
        }

        public SourceListService(string directory, Uri uri)
        {
            // Slashes in the URI path become dashes so that the path is one folder name. For
            // example, host h, port 8080 and path /a/b give .../h/8080/-a-b.
            _cacheDir = Path.Combine(directory, SourceListCacheDirName, uri.Host, uri.Port.ToString(),
                uri.LocalPath.Replace("/", "-"));
        }

        public SourceListService(string directory)
        {
            // A blank directory leaves _cacheDir null. Directory.Exists(null) is false, so
            // GetSourceList then returns null.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                _cacheDir = Path.Combine(directory, SourceListCacheDirName, LocalDirName);
            }
        }

        public void Update(SourceList incomingSourceList)
        {
            if (incomingSourceList == null)
            {
                return;
            }
            // The client version is stamped before merging and saving, so the saved file carries
            // it.
            incomingSourceList.ClientVersion = Headers.CurrentVersion.ToString();
            lock (CacheLock)
            {
                SourceList updatedSourceList;
                // A delta is applied in place to the cached full list, so a delta can only be used
                // once a full list has been cached.
                if (incomingSourceList.IsDelta)
                {
                    var latestCache = GetLatestCache();
                    UpdateSourceList(latestCache, incomingSourceList);
                    updatedSourceList = latestCache;
                }
                else
                {
                    updatedSourceList = incomingSourceList;
                }
                _sourceList = updatedSourceList;
                SaveCache(updatedSourceList, _cacheDir);
            }
        }

        public SourceList GetSourceList()
        {
            return GetLatestCache();
        }

        private SourceList GetLatestCache()
        {
            // GetLatestCache can also run inside Update while CacheLock is already held. C# locks
            // are reentrant, so this does not block.
            lock (CacheLock)
            {
                if (_sourceList == null)
                {
                    _sourceList = GetLatestCache(_cacheDir);
                }
                return _sourceList;
            }
        }

        public static SourceList GetLatestCache(string cacheDir)
        {
            if (!Directory.Exists(cacheDir))
            {
                return null;
            }

            var cacheFiles = Directory.EnumerateFiles(cacheDir, "*.json").ToList();
            if (cacheFiles.Count == 0)
            {
                return null;
            }
            // With the yyyy-MM-dd-HH-mm-ss format, file paths in one directory sort by name in
            // time order, so reversing them puts the newest first. Files whose names fail to parse
            // with that format are skipped.
            cacheFiles.Sort();
            cacheFiles.Reverse();
            foreach (var cacheFile in cacheFiles)
            {
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(cacheFile), DateTimeFileNameFormat,
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _))
                {
                    return JsonData<SourceList>.DeserializeFromFile(cacheFile);
                }
            }
            return null;
        }

        public static void SaveCache(SourceList sourceList, string cacheDir)
        {
            Directory.CreateDirectory(cacheDir);
            var oldFiles = Directory.GetFiles(cacheDir, "*.json");
            // The file name comes from the list's own Timestamp, so saving a list with the same
            // timestamp overwrites that file.
            var newFile = Path.Combine(cacheDir, sourceList.Timestamp.ToString(DateTimeFileNameFormat, CultureInfo.InvariantCulture) + ".json");
            JsonData<SourceList>.SerializeToFile(sourceList, newFile, true);
            // Old files are deleted only after the new one is written. Delete failures are
            // swallowed, and any leftover files are still ranked by name when the cache is next
            // read.
            foreach (var oldFile in oldFiles)
            {
                if (oldFile != newFile)
                {
                    try
                    {
                        File.Delete(oldFile);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Mutates whole in place. The timestamp and server name are taken from the delta.
        /// </summary>
        public static void UpdateSourceList(SourceList whole, SourceList delta)
        {
            if (whole.IsDelta)
            {
                throw new InvalidOperationException("Source list can't be a delta.");
            }
            if (!delta.IsDelta)
            {
                throw new InvalidOperationException("Source list must be a delta.");
            }

            whole.Timestamp = delta.Timestamp;
            whole.ServerName = delta.ServerName;

            var updatedPackageIds = new List<string>();

            // Deletions are applied first, matching on normalized version. Afterwards, only
            // packages touched by a deletion are checked and removed when they are left empty.
            foreach (var packageVersion in delta.Deleted)
            {
                if (whole.Packages.ContainsKey(packageVersion.Id))
                {
                    whole.Packages[packageVersion.Id].RemoveAll(
                        v => v.NormalizedVersion == packageVersion.NormalizedVersion);
                    if (!updatedPackageIds.Contains(packageVersion.Id))
                    {
                        updatedPackageIds.Add(packageVersion.Id);
                    }
                }
            }

            foreach (var packageId in updatedPackageIds)
            {
                if (whole.Packages[packageId].Count == 0)
                {
                    whole.Packages.Remove(packageId);
                }
            }

            // Each incoming version replaces any stored version with the same normalized string.
            // The package's list is then re-sorted in ascending version order.
            foreach (var packageId in delta.Packages.Keys)
            {
                if (!whole.Packages.ContainsKey(packageId))
                {
                    whole.Packages[packageId] = new List<PackageVersion>();
                }
                foreach (var packageVersion in delta.Packages[packageId])
                {
                    whole.Packages[packageId].RemoveAll(v => v.NormalizedVersion == packageVersion.NormalizedVersion);
                }
                whole.Packages[packageId].AddRange(delta.Packages[packageId]);
                whole.Packages[packageId].Sort((x, y) => x.GetVersion().CompareTo(y.GetVersion()));
            }
        }
    }
}

/*
 * Maps file names under one folder to JsonData objects, loading them lazily and caching them by
 * full path. GetData, NewData, RemoveData and the GetAll enumerations all turn names into full
 * paths under Dir. The folder watcher clears cached entries when their files change and drops
 * entries when their files are deleted. Overloads that take a data object need the file name
 * generator passed to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelriVik.GoCurrent.Common.AppData;

namespace MelriVik.GoCurrent.Common.FileRegistry
{
    /// <summary>
    /// Caches one JsonData object per full path and keeps it in step with a FileSystemWatcher on
    /// the folder. Watcher events arrive on another thread, so the dictionary is a concurrent one.
    /// </summary>
    public class FileRegistry<TDataType> : IDisposable where TDataType : class, new()
    {
        /// <summary>
        /// Always ends with the directory separator, which lets relative names be cut from full
        /// paths with a plain Replace.
        /// </summary>
        public readonly string Dir;
        /// <summary>
        /// Keyed by full path, built by Path.Combine(Dir, name) and also reported by the watcher's
        /// FullPath, so both must produce the same string for a cached entry to be found.
        /// </summary>
        private readonly ConcurrentDictionary<string, JsonData<TDataType>> _files = new ConcurrentDictionary<string, JsonData<TDataType>>();
        private readonly FileSystemWatcher _watcher;
        private readonly Func<TDataType, string> _fileNameGenerator;

        public FileRegistry(string dir, Func<TDataType, string> fileNameGenerator = null)
        {
            // Dir has to end with a directory separator because later code builds relative names by
            // removing Dir from full paths. Without it, "C:\data" would leave "\a.json" behind instead
            // of "a.json".
            if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                dir += Path.DirectorySeparatorChar;
            }
            if (fileNameGenerator is null)
            {
                // Without a generator, every overload that derives a name from a data object
                // throws NotSupportedException when called.
                fileNameGenerator = (type) => throw new NotSupportedException("No file name generator specified.");
            }
            _fileNameGenerator = fileNameGenerator;
            Dir = dir;
            // The folder is created before the watcher because FileSystemWatcher rejects a path
            // that does not exist.
            Directory.CreateDirectory(Dir);
            _watcher = new FileSystemWatcher(Dir) { EnableRaisingEvents = true, IncludeSubdirectories = true };
            _watcher.Changed += _watcher_Changed;
            _watcher.Created += _watcher_Created;
            _watcher.Deleted += _watcher_Deleted;
            _watcher.Filter = "*.json";
        }

        public JsonData<TDataType> GetData(string fileName)
        {
            var fullPath = GetFullPath(fileName);
            // A cache hit returns the same object every time. On a miss, the file is loaded and
            // cached only if it exists on disk; otherwise the result is null and nothing is
            // cached.
            if (_files.TryGetValue(fullPath, out JsonData<TDataType> data))
            {
                return data;
            }
            return File.Exists(fullPath) ? _files[fullPath] = new JsonData<TDataType>(fullPath, false) : null;
        }

        public JsonData<TDataType> NewData(TDataType data, bool overwrite = false)
        {
            var fileName = _fileNameGenerator.Invoke(data);
            return NewData(fileName, data, overwrite);
        }

        public JsonData<TDataType> NewData(string fileName, TDataType data, bool overwrite = false)
        {
            // GetData here also loads an existing file into the cache; with overwrite set, that
            // entry is then replaced by a new JsonData built from the given data.
            if (!(GetData(fileName) is null) && !overwrite)
            {
                throw new Exception($"File already exists {fileName}.");
            }
            var fullPath = GetFullPath(fileName);
            return _files[fullPath] = new JsonData<TDataType>(fullPath, data);
        }

        public void RemoveData(TDataType data)
        {
            var fileName = _fileNameGenerator.Invoke(data);
            RemoveData(fileName);
        }

        public void RemoveData(string fileName)
        {
            var fullPath = GetFullPath(fileName);
            // The cache entry is dropped before the file is deleted, so the later Deleted event
            // finds nothing to clear; a missing file is not an error.
            _files.TryRemove(fullPath, out _);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        public bool TestData(string fileName)
        {
            var fullPath = GetFullPath(fileName);
            if (_files.ContainsKey(fullPath))
            {
                return true;
            }
            return File.Exists(fullPath);
        }

        /// <summary>
        /// The result is a full path.
        /// </summary>
        public string GetFilePath(TDataType data)
        {
            return Path.Combine(Dir, _fileNameGenerator.Invoke(data));
        }

        public IEnumerable<string> GetFilePaths(IEnumerable<TDataType> dataList)
        {
            foreach(var item in dataList)
            {
                // Yields the generator's names as they are, without joining them to Dir as
                // GetFilePath does.
                yield return _fileNameGenerator.Invoke(item);
            }
        }

        private IEnumerable<string> EnumerateJsonFiles(bool recursive)
        {
            if (!Directory.Exists(Dir))
            {
                return Enumerable.Empty<string>();
            }
            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            // Lists every file and filters by extension while ignoring case, so "a.JSON" is
            // included.
            return Directory.EnumerateFiles(Dir, "*", searchOption)
                .Where(filePath => filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        }
        
        public IEnumerable<JsonData<TDataType>> GetAll(bool recursive = true)
        {
            foreach (var file in EnumerateJsonFiles(recursive))
            {
                // Example: with Dir "C:\reg\", the file "C:\reg\sub\a.json" becomes "sub\a.json",
                // which GetFullPath turns back into the same full path.
                var fileName = file.Replace(Dir, "");
                var jsonData = GetData(fileName);
                // Files whose JsonData has null Data are skipped here, and these are exactly the
                // files GetInstalledPackagesWithJsonErrors yields.
                if (jsonData?.Data != null)
                {
                    yield return jsonData;                    
                }
            }
        }
        
        public IEnumerable<FileNameInfo> GetInstalledPackagesWithJsonErrors(bool recursive = true)
        {
            foreach (var file in EnumerateJsonFiles(recursive))
            {
                var fileName = file.Replace(Dir, "");
                var jsonData = GetData(fileName);
                if (jsonData?.Data == null)
                {
                    yield return new FileNameInfo{FullPath = file, FileName = fileName};
                }
            }
        }

        public IEnumerable<JsonData<TDataType>> GetAll(string dir)
        {
            // Because this is an iterator, the check throws only when enumeration starts, not at
            // the call itself.
            if (string.IsNullOrWhiteSpace(dir))
            {
                throw new ArgumentException("Must specify non null nor empty string.");
            }
            dir = Path.Combine(Dir, dir);
            if (!Directory.Exists(dir))
            {
                yield break;
            }
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (file.ToLower().EndsWith(".json"))
                {
                    var fileName = file.Replace(Dir, "");
                    var jsonData = GetData(fileName);
                    // Unlike GetAll(bool), entries whose Data is null are still returned; only a
                    // null JsonData is skipped.
                    if (jsonData is null)
                    {
                        continue;
                    }
                    yield return jsonData;
                }
            }
        }

        /// <summary>
        /// The removed entry's cache is cleared too, in case callers still hold the JsonData object.
        /// </summary>
        private void _watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (_files.TryRemove(e.FullPath, out JsonData<TDataType> data))
            {
                data.ClearCache();
            }
        }

        private void _watcher_Created(object sender, FileSystemEventArgs e)
        {
        }

        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Only cached files react; changes to files that were never loaded are ignored because
            // they have no entry to clear.
            if (_files.TryGetValue(e.FullPath, out JsonData<TDataType> data))
            {
                data.ClearCache();
            }
        }

        private string GetFileName(string fullPath)
        {
            return fullPath.Replace(Dir, "");
        }

        private string GetFullPath(string fileName)
        {
            // Path.Combine returns a rooted fileName unchanged, so such a name can point outside
            // Dir.
            return Path.Combine(Dir, fileName);
        }

        public void Dispose()
        {
            // Only the watcher is released; cached JsonData objects stay in the dictionary.
            _watcher?.Dispose();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using MelriVik.GoCurrent.Common.Exceptions;

namespace MelriVik.GoCurrent.Common.FileRegistry
{
    public class FileNameInfo
    {
        /// <summary>
        ///     Full path to the file, e.g. c:\Folder1\Folder2\file.txt
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        ///     The filename, e.g. 'file.txt'
        /// </summary>
        public string FileName { get; set; }
    }

    public class FileLocker : IDisposable
    {
        public const string LockExtension = ".lock";
        private readonly Action _exceptionAction;
        /// <summary>
        /// Both maps ignore case, so paths that differ only in letter case count as one file.
        /// </summary>
        private readonly Dictionary<string, FileStream> _streamsDict = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _lockFilesDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lock a list of file paths.
        /// </summary>
        /// <param name="paths">List of file paths.</param>
        /// <param name="exceptionAction">Callback function if an exception e.g. file already locked, happens.</param>
        /// <exception cref="FileLockedException"></exception>
        public FileLocker(IEnumerable<string> paths, Action exceptionAction = null)
        {
            _exceptionAction = exceptionAction;
            foreach (string path in paths)
            {
                // To circumvent case insensitive files on windows path might contain some files more than once.
                if (_streamsDict.ContainsKey(path))
                {
                    // A repeated path would open a second stream on the same lock file. That open
                    // would fail against the first stream's write handle, so it is skipped.
                    continue;
                }

                try
                {
                    _streamsDict[path] = Lock(path);
                }
                catch
                {
                    // Releases the paths locked before this one, as the caller gets no locker to dispose.
                    Dispose();
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Returns a specific file stream in case the application would like to use them instead of opening them themselves.
        /// </summary>
        /// <param name="path">The file path you want to retrieve the stream for.</param>
        /// <returns>The file stream.</returns>
        public Stream GetStream(string path)
        {
            // Returns the stream of the lock file, not the target file. Unknown or released paths
            // give null.
            return _streamsDict.TryGetValue(path, out FileStream stream) ? stream : null;
        }

        public void Release(string path)
        {
            if (!_streamsDict.ContainsKey(path))
            {
                return;
            }
            
            // The lock file itself is left on disk; only Dispose deletes lock files.
            _streamsDict[path].Dispose();
            _streamsDict.Remove(path);
        }

        private FileStream Lock(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (folder != null) // Any target file must be in a directory in order to be locked
            {
                // The lock file sits next to the target, so its folder has to exist first.
                Directory.CreateDirectory(folder);
            }
            
            string lockedFile = path + LockExtension;
            // Recorded before the open is tried, so the entry also exists for a path whose lock
            // failed.
            _lockFilesDict[path] = lockedFile;

            try
            {
                // Holding write access with only read sharing means a second locker cannot open
                // the same lock file for writing, and that failure is reported as locked.
                return new FileStream(lockedFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            }
            catch
            {
                // Any failure, even one that is not a sharing conflict, is reported as
                // FileLockedException after the callback runs.
                _exceptionAction?.Invoke();
                throw new FileLockedException($"File locked: {path}.");
            }
        }

        public void Dispose()
        {
            foreach (var path in _streamsDict.Keys)
            {
                _streamsDict[path].Dispose();
                // Paths released earlier are no longer in the stream map, so their lock files are
                // not deleted here.
                if (_lockFilesDict.ContainsKey(path) && File.Exists(_lockFilesDict[path]))
                {
                    File.Delete(_lockFilesDict[path]);
                }
            }
        }
    }

    public class FileLockedException : GoCurrentException
    {
        public FileLockedException(string message) : base(message)
        {
        }
    }
}

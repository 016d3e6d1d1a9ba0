/*
 * Builds one hash over a set of files from their destinations and file hashes, so equal sets give
 * the same result whatever order they were added in.
 */
using System.Text;
using MelriVik.GoCurrent.Common.Files;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class PackageHasher
    {
        private readonly List<string> _fileList = new List<string>();

        public void Add(string destination, string fileHash)
        {
            _fileList.Add(destination + fileHash);
        }

        public void Clear()
        {
            _fileList.Clear();
        }

        public string GetHash()
        {
            var stringBuilder = new StringBuilder();
            // Sorting in place makes the result independent of Add order; the entries are then
            // joined without separators.
            _fileList.Sort();
            foreach (var hash in _fileList)
            {
                stringBuilder.Append(hash);
            }
            return HashHelpers.GetBase64Encoded(HashHelpers.GetSha1Hash(Encoding.UTF8.GetBytes(stringBuilder.ToString())));
        }
    }
}

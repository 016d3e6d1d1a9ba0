using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MelriVik.GoCurrent.Common.Files
{
    public static class HashHelpers
    {
        public static byte[] GetSha1HashFromFile(string filePath)
        {
            using (var hasher = SHA1.Create())
            {
                return GetHashFromFile(filePath, hasher);
            }
        }

        public static byte[] GetSha1Hash(Stream stream)
        {
            using (var hasher = SHA1.Create())
            {
                return GetHash(stream, hasher);
            }
        }

        public static byte[] GetSha1Hash(byte[] content)
        {
            using (var hasher = SHA1.Create())
            {
                return GetHash(content, hasher);
            }
        }

        public static byte[] GetSha1Hash(string content)
        {
            return GetSha1Hash(Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// Trailing '=' padding is removed, so the text is shorter and safe in names.
        /// GetHexFilenameFromBase64 puts it back.
        /// </summary>
        public static string GetBase64Encoded(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=');
        }

        public static string GetBase64Encoded(string content)
        {
            return GetBase64Encoded(Encoding.UTF8.GetBytes(content));
        }

        /// <summary>
        /// A 20-byte SHA-1 gives 40 hex characters, split as "AB\CDEF..." (2 + 38), which spreads
        /// files over 256 folders.
        /// </summary>
        public static string GetHexFilename(byte[] bytes)
        {
            // rip out dashes
            var result = BitConverter.ToString(bytes);
            result = result.Replace("-", "");

            // store in: <first two chars>\<rest of chars>
            return Path.Combine(result.Substring(0, 2), result.Substring(2, result.Length - 2));
        }

        /// <summary>
        /// Adds back '=' removed by GetBase64Encoded; for a SHA-1 hash, 27 characters become 28.
        /// </summary>
        public static string GetHexFilenameFromBase64(string base64)
        {
            // pad so the length is a multiple of four
            while (base64.Length % 4 != 0)
            {
                base64 += "=";
            }

            return GetHexFilename(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// Only the last two '\'- or '/'-separated parts are used, so leading folders are ignored. An odd
        /// trailing hex character is dropped.
        /// </summary>
        public static byte[] ConvertHexFilenameToBytes(string fileName)
        {
            // this is the reverse op of GetHexFilename (kind of)

            // the hashed name is stored like: xx\xxx.package
            // to get this right have to:
            //      1) join the last two path parts
            //      2) get rid of extension (.package)
            //      3) convert the hex chars to bytes

            var splitStr = fileName.Split('\\', '/');

            var result = string.Join("", splitStr.Skip(splitStr.Length - 2).Take(2));
            result = Path.GetFileNameWithoutExtension(result);

            byte[] bytes = new byte[result.Length / 2];
            for (int i = 0; i < result.Length / 2; i++)
            {
                bytes[i] = Convert.ToByte(result.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        private static byte[] GetHashFromFile(string filePath, HashAlgorithm hasher)
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetHash(fileStream, hasher);
            }
        }

        private static byte[] GetHash(Stream s, HashAlgorithm hasher)
        {
            return hasher.ComputeHash(s);
        }

        private static byte[] GetHash(byte[] content, HashAlgorithm hasher)
        {
            return hasher.ComputeHash(content);
        }
    }
}

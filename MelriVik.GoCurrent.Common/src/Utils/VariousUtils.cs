/*
 * Small shared helpers for unique names, file-name cleanup, lenient version parsing and masking
 * secret values in connection strings.
 */
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class VariousUtils
    {
        /// <summary>
        /// Tries prefix plus postfix first, then inserts the separator and a counter starting at 1,
        /// e.g. "log" with ".txt" gives log.txt, then log-1.txt, then log-2.txt, until exists
        /// returns false.
        /// </summary>
        public static string GetUniqueName(string prefix, Func<string, bool> exists, string postfix = "", string separator = "-")
        {
            var name = prefix + postfix;

            int count = 0;
            while (exists(name))
            {
                count++;
                name = string.Format("{0}{1}{2}{3}", prefix, separator, count, postfix);
            }

            return name;
        }

        public static string GetValidFileName(string name, string replacement = "_")
        {
            var invalids = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            // Each run of invalid characters becomes one replacement, and so do trailing dots
            // together with any invalid characters before them, e.g. on Windows "a:b." becomes
            // "a_b_".
            var invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalids);

            return Regex.Replace(name, invalidReStr, replacement);
        }

        public static SemanticVersion ParseOrDefault(string value, SemanticVersion defaultValue = null)
        {
            if (!SemanticVersion.TryParse(value, out SemanticVersion result))
            {
                // A failed parse returns defaultValue, which is null unless one is given.
                return defaultValue;
            }

            return result;
        }
        public static string ObfuscateConnectionString(string connectionString)
        {
            var keys = new[] { "Password", "Pass", "Pwd" };
            return ObfuscateString(connectionString, keys);
        }

        public static string ObfuscateAzureConnectionString(string connectionString)
        {
            var keys = new[] { "Password", "AccountKey" };
            return ObfuscateString(connectionString, keys);
        }

        static string ObfuscateString(string value, string[] keys)
        {
            string result = value;
            foreach (var key in keys)
            {
                // Matching ignores case, but the key is written back as given, e.g. "pwd=abc;x=1"
                // becomes "Pwd=*****;x=1".
                result = Regex.Replace(result, key + "=(?<Val>[^;]+)", key + "=*****", RegexOptions.IgnoreCase);
            }
            return result;
        }
    }
}

/*
 * Computes derived version strings for VariableResolver's functions. GetNextMajor,
 * GetCurrentMajor, GetNextMinor, GetCurrentMinor and GetNextPatch drop any text from the first '-'
 * on. They split the rest on '.' into integers via TryParseVersion, bump or zero parts, and join
 * them again. Bad input comes back as an "Invalid version: ..." text instead of an exception, and
 * through VariableResolver that text lands in the resolved string. GetVersionParts and
 * GetNextPreRelease work on the raw string instead.
 */
using System;
using System.Linq;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class VersionHelpers
    {
        public static string GetVersionParts(string version, string[] args)
        {
            // With no argument or a non-numeric first argument the version is returned untouched;
            // extra arguments are ignored.
            if (args != null && args.Length >= 1)
            {
                if (int.TryParse(args[0], out var length))
                {

                    // A length of 0 or 1 is raised to 2, so "parts(1)" on "1.2.3" gives "1.2"; a
                    // version with fewer parts than asked, such as "1.2" with 3, is returned
                    // whole.
                    if (length <= 1)
                        length = 2;

                    var parts = version.Split('.');
                    var take = parts.Length >= length ? parts.Take(length).ToArray() : parts;
                    return String.Join(".", take);
                }
            }

            return version;
        }

        public static string GetNextMajor(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            // "2.3.4-beta" becomes "2.3.4" and then "3.0.0"; the pre-release suffix is dropped.
            var selection = version.Split('-')[0];
            if (!TryParseVersion(selection, out var parts))
                return $"Invalid version: {selection}";


            parts[0]++;
            for (var i = 1; i < parts.Length; i++)
            {
                parts[i] = 0;
            }

            return String.Join(".", parts);
        }

        public static string GetCurrentMajor(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            var selection = version.Split('-')[0];
            if (!TryParseVersion(selection, out var parts))
                return $"Invalid version: {selection}";

            // Keeps the major and zeroes the rest: "2.3.4" gives "2.0.0", and "2" stays "2".
            for (var i = 1; i < parts.Length; i++)
            {
                parts[i] = 0;
            }

            return String.Join(".", parts);
        }

        public static string GetNextMinor(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            var selection = version.Split('-')[0];
            if (!TryParseVersion(selection, out var parts))
                return $"Invalid version: {selection}";

            // A one-part version gains a minor of 1, e.g. "2" gives "2.1"; otherwise "2.3.4" gives
            // "2.4.0".
            if (parts.Length == 1)
                return $"{selection}.1";

            parts[1]++;
            for (var i = 2; i < parts.Length; i++)
            {
                parts[i] = 0;
            }

            return String.Join(".", parts);
        }

        public static string GetCurrentMinor(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            var selection = version.Split('-')[0];
            if (!TryParseVersion(selection, out var parts))
                return $"Invalid version: {selection}";

            // "2" gives "2.0", and "2.3.4" gives "2.3.0".
            if (parts.Length == 1)
                return $"{selection}.0";

            for (var i = 2; i < parts.Length; i++)
            {
                parts[i] = 0;
            }

            return String.Join(".", parts);
        }

        public static string GetNextPatch(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            var selection = version.Split('-')[0];
            if (!TryParseVersion(selection, out var parts))
                return $"Invalid version: {selection}";

            // A two-part version gets ".1" appended and a one-part version ".0.1". For example
            // "5" gives "5.0.1".
            if (parts.Length == 1)
                return $"{selection}.0.1";

            if (parts.Length == 2)
                return $"{selection}.1";

            parts[2]++;
            for (var i = 3; i < parts.Length; i++)
            {
                parts[i] = 0;
            }

            return String.Join(".", parts);
        }

        /// <summary>
        /// With no '-' present, "-0" is appended. Otherwise a trailing number is incremented, e.g.
        /// "1.0-9" gives "1.0-10", and else the last character.
        /// </summary>
        public static string GetNextPreRelease(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return $"Invalid version: null or empty";

            if (!version.Contains('-'))
                return $"{version}-0";

            var numberStart = version.Length;
            // Walks back over trailing digits; for "1.0-rc12" numberStart lands on the start of
            // "12", and the result is "1.0-rc13".
            while (numberStart > 0 && char.IsDigit(version[numberStart - 1]))
                numberStart--;
            if (numberStart < version.Length)
                return version.Substring(0, numberStart) + (long.Parse(version.Substring(numberStart)) + 1);

            // With no trailing digit the last character's code is incremented, e.g. "1.0-a" gives
            // "1.0-b".
            var selection = version.ToCharArray();
            selection[selection.Length - 1]++;

            return new string(selection);
        }

        private static bool TryParseVersion(string version, out int[] parts)
        {
            // Fails on any part that int.TryParse rejects, such as the empty part in "1..2" or the
            // "x" in "1.x"; on failure parts is left partly filled, and every caller returns
            // without using it.
            var tmpParts = version.Split('.');
            parts = new int[tmpParts.Length];
            for (var i = 0; i < tmpParts.Length; i++)
            {
                if (!int.TryParse(tmpParts[i], out parts[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}

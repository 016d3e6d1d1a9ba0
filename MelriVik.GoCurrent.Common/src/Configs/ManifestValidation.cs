/*
 * Checks a Manifest and its parts against the package rules and throws ManifestValidationError
 * with a readable message at the first rule broken. ValidateManifest runs the id, parameter,
 * dependency, command and version checks in turn. It checks the substitute id only when one is
 * given. The other methods are public static, so they can also be called on their own.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelriVik.GoCurrent.Common.Configs
{
    public class ManifestValidation
    {
        public static void ValidateManifest(Manifest manifest)
        {
            ValidatePackageId(manifest.Id);
            ValidateParameters(manifest.Parameters);
            ValidateDependencies(manifest.Id, manifest.Dependencies);
            ValidatePackageId(manifest.Id);
            ValidateCommands(manifest.Commands);
            ValidateVersion(manifest.Version);

            if (!string.IsNullOrWhiteSpace(manifest.SubstituteFor))
            {
                ValidatePackageId(manifest.SubstituteFor);
            }
        }

        /// <summary>
        /// A null list is accepted; keys are compared exactly, so "Port" and "port" count as
        /// different parameters.
        /// </summary>
        public static void ValidateParameters(List<ParameterDto> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            var parameterKeys = new List<string>();
            foreach (var parameter in parameters)
            {
                if (parameterKeys.Contains(parameter.Key))
                {
                    throw new Exceptions.ManifestValidationError($"Parameter \"{parameter.Key}\" is defined more than once.");
                }

                parameterKeys.Add(parameter.Key);
            }
        }
        /// <summary>
        /// Returns the normalized form of the version; a blank value and a FormatException from
        /// SemanticVersion.Parse both become a ManifestValidationError.
        /// </summary>
        public static string ValidateVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new Exceptions.ManifestValidationError($"Manifest file must contain a package version.");
            }

            try
            {
                return SemanticVersion.Parse(version).ToNormalizedString();
            }
            catch (FormatException)
            {
                throw new Exceptions.ManifestValidationError($"Version format must be on the form X.Y[.Z[.C]][-suffix].");
            }
        }

        /// <summary>
        /// Each dependency needs a non-blank package id and a non-null VersionQuery, and may not
        /// name the package itself; the self check is an exact, case-sensitive string match.
        /// </summary>
        public static void ValidateDependencies(string packageId, List<Dependency> dependencies)
        {
            foreach (var dep in dependencies)
            {
                if (String.IsNullOrWhiteSpace(dep.PackageId))
                {
                    throw new Exceptions.ManifestValidationError($"Dependency entry is missing a package id in manifest file.");
                }

                if (dep.VersionQuery == null)
                {
                    throw new Exceptions.ManifestValidationError($"Dependency entry is missing a version for \"{dep.PackageId}\".");
                }

                if (packageId == dep.PackageId)
                {
                    throw new Exceptions.ManifestValidationError($"Package can not depend on itself.");
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so "My.Pkg" is reported as not
        /// lowercase before its dot is noticed. An id made only of spaces passes the empty check
        /// and then fails on spaces.
        /// </summary>
        public static void ValidatePackageId(string packageId)
        {
            // checks
            if (String.IsNullOrEmpty(packageId))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot be empty.");
            }

            // Any uppercase letter fails, e.g. "MyPkg"; lowercasing follows the current culture.
            if (packageId.ToLower() != packageId)
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) must be all lowercase.");
            }

            if (packageId == "system"
                || packageId == "package")
            {
                throw new Exceptions.ManifestValidationError($"Package id \"{packageId}\" is a reserved.");
            }

            if (packageId.Contains("."))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot contain \".\".");
            }

            if (packageId.Contains(" "))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot contain spaces.");
            }

            // limit length of package id
            if (packageId.Length > 100)
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot exceed 100 characters.");
            }

            // sanitize / reject invalid path chars from custom names
            var invalidCharsInPath = "";
            // All offending characters from both sets are collected before throwing, so "a*b?"
            // reports "*?" in one message.
            var invalidChars = Path.GetInvalidPathChars().ToArray();

            foreach (var ch in invalidChars)
            {
                if (packageId.Contains(ch))
                {
                    invalidCharsInPath += ch;
                }
            }

            // Backslash, colon, asterisk, question mark and single quote are rejected on top of
            // the platform's invalid path characters.
            invalidChars = "\\:*?'".ToArray();
            foreach (var ch in invalidChars)
            {
                if (packageId.Contains(ch))
                {
                    invalidCharsInPath += ch;
                }
            }

            if (!String.IsNullOrEmpty(invalidCharsInPath))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) contains invalid characters ({invalidCharsInPath}).");
            }

            // don't allow paths
            if (packageId.EndsWith("/") || packageId.StartsWith("/"))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot begin nor end with forward slash (/).");
            }

            // don't allow 2 dashes in a row
            if (packageId.Contains("--"))
            {
                throw new Exceptions.ManifestValidationError($"Package id ({packageId}) cannot contain two dashes in a row (--).");
            }
        }

        /// <summary>
        /// Keys are matched case-insensitively against Manifest.AvailableCommands. Every key is
        /// checked before any value. For values, only the text before the first colon is inspected,
        /// e.g. "Package.psm1:Invoke-Install" passes while "run.bat:Go" fails the extension check.
        /// </summary>
        public static void ValidateCommands(Dictionary<string, string> commands)
        {
            foreach (var key in commands.Keys)
            {
                if (!Manifest.AvailableCommands.Contains(key, StringComparer.InvariantCultureIgnoreCase))
                {
                    throw new Exceptions.ManifestValidationError($"Command \"{key}\" does not exists.");
                }
            }

            foreach (var val in commands.Values)
            {
                if (!val.Contains(":"))
                {
                    throw new Exceptions.ManifestValidationError($"Command value must be on the form \"Package.psm1:Invoke-Function\", got \"{val}\".");
                }

                var parts = val.Split(':');
                if (!(parts[0].ToLower().EndsWith(".psm1") || parts[0].ToLower().EndsWith(".ps1")))
                {
                    throw new Exceptions.ManifestValidationError($"Command value script name must have either .psm1 or .ps1 extension, got \"{parts[0]}\".");
                }
            }
        }

        /// <summary>
        /// A null or empty name is accepted, and includeName only decides whether the name is
        /// quoted in the error text. The space and double-dash checks come first to give specific
        /// messages, since the regex alone would reject spaces too.
        /// </summary>
        public static void ValidateInstanceName(string instanceName, bool includeName = true)
        {
            if (String.IsNullOrEmpty(instanceName))
            {
                return;
            }

            var optionalQuoteChars = "";
            if (includeName)
            {
                optionalQuoteChars = $" ({instanceName})";
            }

            if (instanceName.Contains(" "))
            {
                throw new Exceptions.ManifestValidationError($"Instance name{optionalQuoteChars} cannot contain spaces.");
            }

            if (instanceName.Contains("--"))
            {
                throw new Exceptions.ManifestValidationError($"Instance name{optionalQuoteChars} cannot contain two dashes in a row (--).");
            }

            // make sure we only have alphanumeric chars, with the exception of dash and underscore
            Regex r = new Regex("^[a-zA-Z0-9\\-_]*$");
            if (!r.IsMatch(instanceName))
            {
                throw new ManifestValidationError($"Instance name{optionalQuoteChars} contains invalid characters.");
            }
        }

    }
}

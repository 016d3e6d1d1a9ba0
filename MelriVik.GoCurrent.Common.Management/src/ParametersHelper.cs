/*
 * Turns loosely typed cmdlet arguments into identifiers: an account into a Guid, and a package
 * into an id or a PackageInfo. Each method takes plain values (strings, Guids) directly and also
 * accepts the model objects, unwrapping them from a PSObject first because pipeline values can
 * arrive wrapped. Anything else raises ArgumentException.
 */
using System;
using System.Management.Automation;
using MelriVik.GoCurrent.Common.Management.Models;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;
using System.Dynamic;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Management
{
    public class ParametersHelper
    {
        public static Guid GetAccountGuidFromObject(object account, string argumentName)
        {
            Guid guid;
            // Strings and Guids are settled here; a string that is not a valid Guid throws instead
            // of falling back to the Account checks.
            if (TryGetGuidFromObject(account, argumentName, out guid))
            {
                return guid;
            }

            if ((account as PSObject)?.BaseObject is Account)
            {
                account = ((PSObject)account).BaseObject;
            }

            if (account is Account)
            {
                return ((Account)account).Guid;
            }

            throw new ArgumentException($"Argument \"{argumentName}\" is not in a valid format.");
        }

        /// <summary>
        /// Returns false only for inputs that are neither string nor Guid. A malformed string
        /// throws ArgumentException naming the argument, so callers cannot use false to detect bad
        /// text.
        /// </summary>
        public static bool TryGetGuidFromObject(object obj, string argumentName, out Guid result)
        {
            if (obj is string)
            {
                Guid guid;
                if (!Guid.TryParse((string)obj, out guid))
                {
                    throw new ArgumentException($"Argument given \"{obj}\" for \"{argumentName}\" is not a valid Guid.");
                }

                result = guid;
                return true;
            }

            if (obj is Guid)
            {
                result = (Guid)obj;
                return true;
            }

            result = Guid.Empty;
            return false;
        }

        public static string GetPackageIdFromObject(object package)
        {
            if (package is string)
            {
                return (string)package;
            }

            // A PackageVersion given directly or wrapped in a PSObject yields its Id.
            if ((package as PSObject)?.BaseObject is PackageVersion)
            {
                package = ((PSObject)package).BaseObject;
            }

            if (package is PackageVersion)
            {
                return ((PackageVersion)package).Id;
            }

            throw new ArgumentException("Argument \"Package\" can't be translated to a package id.");
        }

        public static PackageInfo GetPackageFromObject(object package, SemanticVersion version)
        {
            // A plain string id leaves Version untouched unless a version is passed.
            PackageInfo packageInfo = new PackageInfo();
            if ((package as PSObject)?.BaseObject is PackageVersion)
            {
                package = ((PSObject)package).BaseObject;
            }

            if (package is PackageVersion)
            {
                packageInfo.Id = ((PackageVersion)package).Id;
                packageInfo.Version = ((PackageVersion)package).Version;
            }
            else if (package is string)
            {
                packageInfo.Id = (string)package;
            }
            else
            {
                throw new ArgumentException("You must provide package id.");
            }

            // An explicit version wins over the one carried by a PackageVersion, e.g. an object at
            // 1.2.0 given version 2.0.0 yields Version "2.0.0".
            if (version != null)
            {
                packageInfo.Version = version.ToString();
            }

            // Catches an empty string, or a PackageVersion whose Id is null or empty.
            if (string.IsNullOrEmpty(packageInfo.Id))
            {
                throw new ArgumentException("You must provide package id.");
            }

            return packageInfo;
        }
    }
}

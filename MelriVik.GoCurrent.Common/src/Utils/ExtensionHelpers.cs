/*
 * Extension helpers that turn package records into file names, parsed versions and other package
 * shapes, and order or de-duplicate package sequences. The conversions copy fields and parse
 * version strings on demand. OrderByDependencies and DistinctByEx each split argument handling
 * from a private iterator. In OrderByDependencies, that iterator shares a processed list across
 * calls, so a package reached from several parents is yielded once.
 */
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.Utils
{
    public static class ExtensionHelpers
    {
        /// <summary>
        /// Both ToFileName overloads pass only Id and InstanceName on, so a PackageInfo and a
        /// PackageQuery with the same values map to the same file name.
        /// </summary>
        public static string ToFileName(this PackageInfo package, string extension)
        {
            return ToFileName(package.Id, package.InstanceName, extension);
        }

        public static string ToFileName(this PackageQuery package, string extension)
        {
            return ToFileName(package.Id, package.InstanceName, extension);
        }

        /// <summary>
        /// '/' in ids becomes '+' so ids stay single file names. Instance names are lowercased into
        /// a folder: ("a/b", "X", "package") gives "x\a+b.package".
        /// </summary>
        public static string ToFileName(string id, string instanceName, string extension)
        {
            string filename = id.Replace("/", "+");
            if (!String.IsNullOrEmpty(instanceName))
            {
                instanceName = instanceName.ToLower();
                filename = Path.Combine(instanceName, filename);
            }

            return filename + "." + extension;
        }

        /// <summary>
        /// Only a null query maps to null; an empty string still goes to VersionQuery.Parse.
        /// </summary>
        public static VersionQuery GetVersionQuery(this IInstalledPackage package)
        {
            if (package.VersionQuery == null)
            {
                return null;
            }

            return VersionQuery.Parse(package.VersionQuery);
        }

        /// <summary>
        /// Unlike GetVersionQuery, empty and whitespace-only versions also return null instead of
        /// being parsed.
        /// </summary>
        public static SemanticVersion GetVersion(this IPackageVersion package)
        {
            if (string.IsNullOrWhiteSpace(package.Version))
            {
                return null;
            }

            return SemanticVersion.Parse(package.Version);
        }

        /// <summary>
        /// NormalizedVersion is derived by parsing Version through GetVersion, so it is computed at
        /// copy time rather than copied from the source.
        /// </summary>
        public static PackageVersion ToPackageVersion(this IPackageVersion package)
        {
            return new PackageVersion
            {
                Id = package.Id,
                SubstituteFor = package.SubstituteFor,
                Instance = package.Instance,
                Name = package.Name,
                Version = package.Version,
                AlwaysUpdateDependencies = package.AlwaysUpdateDependencies,
                Dependencies = package.Dependencies,
                Hash = package.Hash,
                NormalizedVersion = package.GetVersion().ToNormalizedString()
            };
        }

        public static PackageQuery ToPackageQuery(this IInstalledPackage package)
        {
            return new PackageQuery
            {
                InstanceName = package.InstanceName,
                Id = package.Id,
                VersionQuery = package.VersionQuery
            };
        }

        /// <summary>
        /// InstanceName is kept only for packages whose version is marked as an instance. Selected
        /// needs payload.Selected to be true and the query not flagged NotSelected. A null
        /// PackageQuery counts as not flagged, so with Selected true the result is selected.
        /// </summary>
        public static PackageInfo ToPackageInfo(this Packages.PackageResolveInfo payload)
        {
            return new PackageInfo
            {
                Dependencies = payload.PackageVersion.Dependencies,
                Hash = payload.PackageVersion.Hash,
                Id = payload.PackageVersion.Id,
                InstanceName = payload.PackageVersion.Instance ? payload.InstanceName : null,
                Name = payload.PackageVersion.Name,
                Version = payload.PackageVersion.Version,
                Selected = !(payload.PackageQuery?.NotSelected ?? false) && payload.Selected,
                AlwaysUpdateDependencies = payload.PackageVersion.AlwaysUpdateDependencies,
                VersionQuery = VariableResolverExtensions.GetVersionQueryPreservingVariables(payload?.UserVersionQuery),
                SubstituteFor = payload.PackageVersion.SubstituteFor
            };
        }

        /// <summary>
        /// Yields dependencies before the packages that use them, each only once. Dependencies
        /// outside the input are skipped. A cycle does not recurse forever, because a package is
        /// added to processed before its own dependencies are visited.
        /// </summary>
        public static IEnumerable<T> OrderByDependencies<T>(this IEnumerable<T> packages)
            where T : IPackageVersion
        {
            // processed is shared across every top-level package, so a dependency already yielded
            // for one package is not yielded again for another.
            List<T> processed = new List<T>();
            // Dependency lookups search this copy of the input, so packages absent from it are
            // never yielded.
            List<T> inList = new List<T>(packages);

            foreach (T topPackage in packages)
            {
                foreach (T res in OrderByDependencies(topPackage, inList, processed))
                {
                    yield return res;
                }
            }
        }

        static IEnumerable<T> OrderByDependencies<T>(T package, List<T> packages, List<T> processed)
          where T : IPackageVersion
        {
            // Contains uses the type's equality, while the dependency check below compares only
            // Id.
            if (processed.Contains(package)) yield break; // if package has already been considered
            processed.Add(package);
            foreach (var dep in package.Dependencies)
            {
                // A dependency whose Id has already been processed is skipped. This includes one
                // still being visited higher up a cycle, which is why a cycle ends here.
                if (processed.Any(p => p.Id == dep.PackageId)) continue;

                var depPackage = packages.FirstOrDefault(p => p.Id == dep.PackageId);
                if (depPackage == null) continue;

                foreach (var res in OrderByDependencies(depPackage, packages, processed))
                {
                    yield return res;
                }
            }

            // The package is yielded after its dependencies. For input [A, B] where A depends on
            // B, the order is B then A.
            yield return package;
        }

        /// <summary>
        /// Keeps the first item for each key. The arguments are checked at call time, not when
        /// enumeration starts.
        /// </summary>
        public static IEnumerable<TSource> DistinctByEx<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            return DistinctByExIterator(source, keySelector);
        }

        static IEnumerable<TSource> DistinctByExIterator<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // HashSet.Add returns false for a key already seen, so later items with that key are
            // dropped. The set lives only for one enumeration; enumerating again starts a new set.
            var knownKeys = new HashSet<TKey>();

            foreach (var item in source)
            {
                if (knownKeys.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}

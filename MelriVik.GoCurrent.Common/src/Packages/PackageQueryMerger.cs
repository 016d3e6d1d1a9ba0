/*
 * Merges newly requested package queries with the queries of packages already installed in the
 * same instances, so that both can run as one action. The overload that takes an installed adapter
 * gathers the distinct instance names in the new queries. For each named instance it fetches the
 * installed entries that have a version query, ordered by Order, and folds them in through the
 * two-list overload. The output of each round becomes the input of the next.
 */
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Utils;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class PackageQueryMerger
    {
        public static List<PackageQuery> Merge(List<PackageQuery> newQueries, IInstalledAdapter installedSource)
        {
            var instances = GetInstances(newQueries);
            foreach (var instance in instances)
            {
                // Queries without an instance name add no installed entries.
                if (!string.IsNullOrWhiteSpace(instance))
                {
                    newQueries = Merge(
                        installedSource.GetInstalledInstance(instance).Where(i => i.VersionQuery != null).OrderBy(i => i.Order).Select(
                        i => i.ToPackageQuery()), newQueries);
                }
            }
            return newQueries;
        }

        private static List<string> GetInstances(List<PackageQuery> queries)
        {
            return queries.Select(q => q.InstanceName).Distinct().ToList();
        }

        /// <summary>
        /// for combining maxversion query and packages to install query to one action
        /// </summary>
        public static List<PackageQuery> Merge(IEnumerable<PackageQuery> installedQueries, List<PackageQuery> newQueries)
        {
            // The list is copied so that RemoveRange below does not change the caller's list.
            newQueries = newQueries.ToList();
            var result = new List<PackageQuery>();
            var firstUsed = new List<PackageQuery>();
            foreach (var installedQuery in installedQueries)
            {
                // An installed query matches a new query with the same Id when both name the same
                // instance, compared case-insensitively, or when the new query names no instance.
                var match = newQueries.FirstOrDefault(
                    q =>
                    q.Id == installedQuery.Id &&
                    ((!string.IsNullOrWhiteSpace(installedQuery.InstanceName) &&
                     string.Equals(installedQuery.InstanceName, q.InstanceName,
                                   System.StringComparison.InvariantCultureIgnoreCase))
                    || string.IsNullOrWhiteSpace(q.InstanceName))
                    );
                if (match != null)
                {
                    // The matched new query and every new query before it move to firstUsed in
                    // order, and the installed query is dropped in favour of the match. For
                    // example, with new [A,B,C] and installed B matching at index 1, firstUsed
                    // gains A,B and the remaining new queries are [C].
                    var index = newQueries.IndexOf(match);
                    firstUsed.AddRange(newQueries.Take(index + 1));
                    newQueries.RemoveRange(0, index + 1);
                }
                else
                {
                    // An unmatched installed query is kept unless a query already moved to
                    // firstUsed covers the same package, which avoids listing one package twice.
                    var alreadyCovered = firstUsed.Any(
                            p =>
                            p.Id == installedQuery.Id &&
                            ((!string.IsNullOrWhiteSpace(installedQuery.InstanceName) &&
                             string.Equals(installedQuery.InstanceName, p.InstanceName,
                                           System.StringComparison.InvariantCultureIgnoreCase))
                            || string.IsNullOrWhiteSpace(p.InstanceName))
                    );
                    if (!alreadyCovered)
                    {
                        firstUsed.Add(installedQuery);
                    }
                }
            }
            // The result holds the consumed and kept queries in their interleaved order, followed
            // by the new queries that were never matched.
            result.AddRange(firstUsed);
            result.AddRange(newQueries);
            return result;
        }
    }
}

/*
 * Computes the range that satisfies several version constraints at once, working down three
 * levels: pairs of priority entries, pairs of OrRanges alternatives, and finally one AndRanges
 * built by joining two item lists and reducing it to at most one lower limit, one upper limit, one
 * "=" item and one filter. A null result means no common range, and every level passes it upward,
 * so the list folds stop at the first null. An empty collection acts as no constraint, and
 * intersecting with it returns the other side unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// Class that create a new range that unites two parameter ranges. Useful in calculating dependencies.
    /// </summary>
    public static class SemanticVersionRangeIntersection
    {
	    /// <summary>
	    /// Folds the list left to right, intersecting each new entry with the running result; the
	    /// newer entry is passed first, so its priority order leads the combined order. An empty
	    /// list returns null, and a single entry is returned as is.
	    /// </summary>
	    public static PriorityRanges Intersection(IEnumerable<PriorityRanges> rangesList)
	    {
		    bool isFirst = true;
		    PriorityRanges result = null;

		    foreach (var ranges in rangesList)
		    {
			    if (isFirst)
			    {
				    isFirst = false;
				    result = ranges;
			    }
			    else
			    {
				    result = Intersection(ranges, result);
				    if (result==null)
				    {
					    return null;
				    }
			    }
		    }

		    return result;
	    }

	    /// <summary>
	    /// Pairs every OrRanges of ranges1 with every one of ranges2, ranges1 in the outer loop, so
	    /// results follow ranges1's priority order; pairs with no overlap are dropped rather than
	    /// failing the call.
	    /// </summary>
	    public static PriorityRanges Intersection(PriorityRanges ranges1, PriorityRanges ranges2)
        {
            var result = new PriorityRanges();

            if (ranges1.Count == 0 && ranges2.Count > 0)
            {
                return ranges2;
            }

            if (ranges2.Count == 0 && ranges1.Count > 0)
            {
                return ranges1;
            }

            bool checkCount = false;
            foreach (var orRanges1 in ranges1)
            {
                foreach (var orRanges2 in ranges2)
                {
                    // Overwritten on each pair, so it records only whether the last pair compared
                    // had items; an empty result then becomes null, while an all-empty pairing
                    // returns the empty result.
                    checkCount = orRanges2.Count > 0 || orRanges1.Count > 0;
                    var union = Intersection(orRanges1, orRanges2);

                    if (union != null)
                    {
                        result.Add(union);
                    }
                }
            }

            if (checkCount && result.Count == 0)
            {
                return null;
            }

            return result;
        }

		public static OrRanges Intersection(IEnumerable<OrRanges> orRangesList)
		{
			bool isFirst = true;
			OrRanges result = null;

			foreach (var orRanges in orRangesList)
			{
				if (isFirst)
				{
					isFirst = false;
					result = orRanges;
				}
				else
				{
					result = Intersection(orRanges, result);
					if (result == null)
					{
						return null;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Cross product of alternatives: (A || B) with (C || D) tries A with C, A with D, B with C
		/// and B with D, keeping only the non-null reductions.
		/// </summary>
		public static OrRanges Intersection(OrRanges orRanges1, OrRanges orRanges2)
		{
			var result = new OrRanges();

			if (orRanges1.Count == 0 && orRanges2.Count > 0)
			{
				return orRanges2;
			}

			if (orRanges2.Count == 0 && orRanges1.Count > 0)
			{
				return orRanges1;
			}

			bool checkCount = false;
			foreach (var andRanges1 in orRanges1)
			{
				foreach (var andRanges2 in orRanges2)
				{
					checkCount = andRanges2.Count > 0 || andRanges1.Count > 0;
					var union = Intersection(andRanges1, andRanges2);

					if (union != null)
					{
						result.Add(union);
					}
				}
			}

			if (checkCount && result.Count == 0)
			{
				return null;
			}

			return result;
		}

        /// <summary>
        /// Joining both item lists expresses that all items must hold; the single-list overload
        /// then removes redundant and conflicting items.
        /// </summary>
        public static AndRanges Intersection(AndRanges andRanges1, AndRanges andRanges2)
        {
            AndRanges andRanges = new AndRanges();

            andRanges.AddRange(andRanges1);
            andRanges.AddRange(andRanges2);
            return Intersection(andRanges);
        }

        /// <summary>
        /// Reduces a conjunction of items, for example "&gt;=1.0 &gt;1.2 &lt;3.0 &lt;=2.5 *-BETA"
        /// keeps "&gt;1.2", "&lt;=2.5" and the filter, while "&gt;=2.0 &lt;2.0" gives null.
        /// </summary>
        public static AndRanges Intersection(AndRanges andCompares)
        {
	        var preReleaseFilterList = andCompares.Where(c => !string.IsNullOrEmpty(c.PreReleaseFilter)).ToList();
	        var onlyReleaseList = andCompares.Where(c => c.OnlyRelease).ToList();
	        RangeItem preReleaseFilterResult = null;

	        // A pre-release filter accepts only pre-release versions and "R" only release ones, so
	        // together they match nothing.
	        if (preReleaseFilterList.Count > 0 && onlyReleaseList.Count > 0)
	        {
		        return null;
	        }

	        if (preReleaseFilterList.Count > 0)
	        {
		        preReleaseFilterResult = PreReleaseFilterIntersection(preReleaseFilterList);

		        if (preReleaseFilterResult == null)
		        {
			        return null;
		        }
	        }
	        else if (onlyReleaseList.Count > 0)
	        {
		        preReleaseFilterResult = onlyReleaseList.First();
	        }

			IEnumerable<RangeItem> versionCompares = andCompares.Where(c =>
                string.IsNullOrEmpty(c.PreReleaseFilter) && !c.OnlyRelease);

            List<RangeItem> equalsResult = new List<RangeItem>();
            List<RangeItem> upperResult = new List<RangeItem>();
            List<RangeItem> lowerResult = new List<RangeItem>();
            // lowerResult gathers "<" and "<=" items, which cap the version from above, and
            // upperResult gathers ">" and ">=" items, which bound it from below.
            foreach (var value in versionCompares)
            {
                if (value.Operation == "=")
                {
                    equalsResult.Add(value);
                }
                else if (value.Operation.Contains("<"))
                {
                    lowerResult.Add(value);
                }
                else if (value.Operation.Contains(">"))
                {
                    upperResult.Add(value);
                }
            }

            RangeItem equalResult = null;
            if (equalsResult.Count == 1)
            {
                equalResult = equalsResult[0];
            }

            // Several "=" items must all name the same version. The check uses the == operator on
            // SemanticVersion.
            if (equalsResult.Count > 1)
            {
                equalResult = equalsResult.First();
                foreach (var result in equalsResult)
                {
                    if (result.Version != equalResult.Version)
                    {
                        return null;
                    }
                }
            }

            // Keeps the tightest lower limit: the highest version, and on a tie the strict ">"
            // over ">=". Example: ">=1.0 >1.5 >=1.5" leaves ">1.5".
            RangeItem upperCompareResult = upperResult.FirstOrDefault();
            foreach (var result in upperResult)
            {
                if (result.Version > upperCompareResult.Version)
                {
                    upperCompareResult = result;
                }
                else if (result.Version == upperCompareResult.Version && result.Operation == ">")
                {
                    upperCompareResult = result;
                }
            }

            // Mirror image: the lowest version wins, and a strict "<" beats "<=" at the same
            // version, so "<2.0 <=2.0" leaves "<2.0".
            RangeItem lowerCompareResult = lowerResult.FirstOrDefault();
            foreach (var result in lowerResult)
            {
                if (result.Version < lowerCompareResult.Version)
                {
                    lowerCompareResult = result;
                }
                else if (result.Version == lowerCompareResult.Version && result.Operation == "<")
                {
                    lowerCompareResult = result;
                }
            }

            AndRanges reducedRanges = new AndRanges();
            if (upperCompareResult != null)
            {
                reducedRanges.Add(upperCompareResult);
            }

            if (lowerCompareResult != null)
            {
                reducedRanges.Add(lowerCompareResult);
            }

            // ">=x" together with "<=x" collapses to "=x", which then meets any "=" item and
            // filter below as an "=" item does.
            if (lowerCompareResult != null && upperCompareResult != null && upperCompareResult.Operation.Contains("=") &&
                lowerCompareResult.Operation.Contains("=") && upperCompareResult.Version == lowerCompareResult.Version)
            {
                equalResult = equalResult ?? new RangeItem("=", upperCompareResult.Version);
            }

            else if (lowerCompareResult != null && upperCompareResult != null)
            {
                // With the both-inclusive equal case handled above, a lower limit at or above the
                // upper limit leaves no version: ">2.0 <=2.0" and ">=3.0 <2.0" both return null.
                if (upperCompareResult.Version > lowerCompareResult.Version ||
                    upperCompareResult.Version == lowerCompareResult.Version)
                {
                    return null;
                }
            }

            // An "=" item pins one version, so if it passes the remaining limits (pre-releases
            // allowed when it is one) the limits are dropped and only the "=" item and any filter
            // remain; otherwise nothing fits and null is returned.
            if (equalResult != null)
            {
                if (reducedRanges.Count == 0 || SemanticVersionRange.Satisfies(equalResult.Version, reducedRanges,
                        equalResult.Version.IsPreRelease))
                {
                    reducedRanges = new AndRanges { equalResult };

                    if (preReleaseFilterResult!=null)
                    {
	                    reducedRanges.Add(preReleaseFilterResult);
                    }

                    return reducedRanges;
                }
                else
                {
                    return null;
                }
            }

			// Without an "=" item the result is the lower limit, then the upper limit, then the
			// filter, each present only if some input supplied it.
			if (preReleaseFilterResult!=null)
			{
				reducedRanges.Add(preReleaseFilterResult);
			}

			return reducedRanges;
        }

        /// <summary>
        /// A version passes filter F when its pre-release label starts with F, so when one filter
        /// extends the other the longer is stricter and is kept: "BETA" with "BETA2" keeps "BETA2",
        /// while "BETA" with "DEV" share no version and return null. Callers pass a non-empty list;
        /// an empty one would also return null.
        /// </summary>
        public static RangeItem PreReleaseFilterIntersection(IEnumerable<RangeItem> andCompares)
        {
	        RangeItem result = null;
	        foreach (var range in andCompares)
	        {
		        if (result==null)
		        {
			        result = range;
		        }
		        else
		        {
			        if (range.PreReleaseFilter.StartsWith(result.PreReleaseFilter))
			        {
				        result = range;
			        }
			        else if (!result.PreReleaseFilter.StartsWith(range.PreReleaseFilter))
			        {
				        return null;
			        }
		        }
	        }

	        return result;
        }
    }
}

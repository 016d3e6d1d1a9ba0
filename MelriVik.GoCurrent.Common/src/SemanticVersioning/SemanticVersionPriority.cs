using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// Priority levels of a version query, tried in order. In text the levels are separated by
    /// <see cref="SemanticVersionPriority.PrioritySeparator"/>, e.g. "&gt;=14.0 &lt;15.0 , *-BETA".
    /// </summary>
    public class PriorityRanges : List<OrRanges>
    {
        public override string ToString() => string.Join($" {SemanticVersionPriority.PrioritySeparator} ", this.Select(o => o.ToString()));
    }

    public static class SemanticVersionPriority
    {
        /// <summary>
        /// ","
        /// </summary>
        public const string PrioritySeparator = ",";

        /// <summary>
        /// Reads the priority levels; empty levels are dropped, so an empty text gives no level.
        /// </summary>
        public static PriorityRanges ResolvePriority(string priorityString)
        {
            var priority = new PriorityRanges();
            foreach (var level in priorityString.Split(new[] { PrioritySeparator }, StringSplitOptions.None))
            {
                var orRanges = SemanticVersionRange.ResolveRangeWithOr(level);
                if (orRanges.Count > 0)
                {
                    priority.Add(orRanges);
                }
            }

            return priority;
        }

        /// <summary>
        /// True when any level accepts the version; with no levels, any release (and any
        /// pre-release when allowed) is accepted.
        /// </summary>
        public static bool Satisfies(SemanticVersion version, PriorityRanges priority, bool includePreReleases)
        {
            if (priority.Count == 0)
            {
                return SemanticVersionRange.Satisfies(version, new OrRanges(), includePreReleases);
            }

            return priority.Any(level => SemanticVersionRange.Satisfies(version, level, includePreReleases));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
	/// <summary>
	/// Version query to select one version from list of version. For this the query can have 2 filter
	/// modifier: A version range and a priority filter.
	/// </summary>
	/// <remarks>
	/// The version range works the same as all other dependency specification. This the
	/// version range is used to filter out all versions that is not supported or not allow in the workspace.<br/>
	/// The priority filter allow you to specify your preferences when you want to upgrade from one version
	/// to another. The priority filter works like a filter that need at least one match, if filter does not match
	/// it will start to loosing some of its terms until it match. One of the terms that can be lost are the
	/// range filter when using the aggressive modifier.<br/>
	/// <br/>
	/// Modifiers (optional):<br/>
	/// !: Include non compatible version after match, for example if range is "^14.0.0" the
	///         version 15.0.0 will be select if there are no compatible version.<br/>
	/// -: Not Include non compatible version after match, for example if range is "^14.0.0" the
	///         version 15.0.0 will not be select if there are no compatible version.<br/>
	///	^: Select highest version that matches the query filter.<br/>
	/// _: Select the lowest version that matches the query filter.<br/>
	/// *: Includes pre-release versions.<br/>
	/// <br/>
	/// Examples
	/// -&gt;14.0.2 &lt;15.0.0 ^ *BETA &gt;14.0.2-DEV *RELEASE
	/// </remarks>
	public class VersionQuery
	{
		public const string AggressiveSymbol = "!";

		public const string PassiveSymbol = "-";

		public const string SelectHighestSymbol = "^";

		public const string SelectLowestSymbol = "_";

		public const string IncludePreReleasesSymbol = "*";

		public bool Aggressive { get; }

		public bool SelectLatest { get; }

		public bool IncludePreReleases { get; set; }
		private PriorityRanges Range { get; }

		public static VersionQuery EmptyAggressive { get; } = new VersionQuery(aggressive: true, selectLatest:true, includePreReleases:false, new PriorityRanges());

		public static VersionQuery EmptyPassive { get; } = new VersionQuery(aggressive: false, selectLatest: true, includePreReleases: false, new PriorityRanges());

		public static VersionQuery EmptyPreReleases { get; } = new VersionQuery(aggressive: true, selectLatest: true, includePreReleases: true, new PriorityRanges());

		private static readonly string Modifiers = Regex.Escape("-!^_*");

		/// <summary>
		/// A leading word made only of modifier characters marks a modifier prefix; it must be
		/// followed by a space or end the query.
		/// </summary>
		private static readonly Regex ModifiersPattern = new Regex($"^[{Modifiers}]+( |$)");

		private VersionQuery(bool aggressive, bool selectLatest, bool includePreReleases, PriorityRanges range)
		{
			Aggressive = aggressive;
			SelectLatest = selectLatest;
			IncludePreReleases = includePreReleases;
			Range = range;
		}

		public bool Satisfies(SemanticVersion version)
		{
			return SemanticVersionPriority.Satisfies(version, Range, IncludePreReleases);
		}

		public IEnumerable<T> GetByPriority<T>(List<T> collection, Expression<Func<T, SemanticVersion>> versionMember)
		{
			// Set up the members in compiled form.
			var versionMemberCompiled = versionMember.Compile();

			// An empty query accepts every version the pre-release setting allows, in collection
			// order.
			if (IsEmpty())
			{
				foreach (T member in collection.Where(c =>
					SemanticVersionRange.Satisfies(versionMemberCompiled(c), new OrRanges(), IncludePreReleases)))
				{
					yield return member;
				}

				yield break;
			}

			// Priority levels are tried in order; the first level that matches any member is the
			// only one yielded.
			foreach (var orRange in Range)
			{
				bool foundOne = false;
				foreach (T member in collection.Where(c =>
					SemanticVersionRange.Satisfies(versionMemberCompiled(c), orRange, IncludePreReleases)))
				{
					foundOne = true;
					yield return member;
				}

				if (foundOne)
				{
					yield break;
				}
			}
		}

		public bool IsEmpty()
		{
			foreach (OrRanges orRanges in Range)
			{
				if (orRanges.Count>0)
				{
					return false;
				}
			}

			return true;
		}

		public override string ToString()
		{
			string modifiers = "";

			if (Aggressive)
			{
				modifiers += AggressiveSymbol;
			}
			else
			{
				modifiers += PassiveSymbol;
			}

			if (SelectLatest)
			{
				modifiers += SelectHighestSymbol;
			}
			else
			{
				modifiers += SelectLowestSymbol;
			}

			if (IncludePreReleases)
			{
				modifiers += IncludePreReleasesSymbol;
			}

			if (string.IsNullOrWhiteSpace(modifiers))
			{
				return Range.ToString();
			}

			if (Range.Count==0)
			{
				return modifiers;
			}

			return $"{modifiers} {Range}";
		}

		/// <inheritdoc cref="VersionQuery"/>
		public static VersionQuery Parse(string query)
		{
			if (query == null)
			{
				return EmptyAggressive;
			}

			query = query.Trim();

			PriorityRanges priority;
			bool existsAllVersions;

			if (ModifiersPattern.IsMatch(query))
			{
				// tokens[0] is the modifier word; the rest is joined back and read as the priority
				// ranges.
				string[] tokens = query.Split(new char[] {' '});

				try
				{
					priority = SemanticVersionPriority.ResolvePriority(string.Join(" ", tokens.Skip(1)));
				}
				catch (SemanticVersionParseException e)
				{
					throw new FormatException($"Invalid version query \"{query}\".", e);
				}

				bool allowPreReleases = tokens[0].Contains(IncludePreReleasesSymbol);
				bool aggressive = tokens[0].Contains(AggressiveSymbol);
				bool passive = tokens[0].Contains(PassiveSymbol);

				if (aggressive && passive)
				{
					throw new FormatException(
						"Version query cannot contain \"!\" and \"-\" symbols at the same time.");
				}

				// True only when every item of every range carries a pre-release filter, vacuously
				// so when there are none. This then picks the highest version unless "_" is given.
				existsAllVersions =
					!priority.Any(p => p.Any(o => o.Any(a => string.IsNullOrEmpty(a.PreReleaseFilter))));

				// When neither "!" nor "-" is given, the query defaults to aggressive.
				if (!passive && !aggressive)
				{
					aggressive = true;
				}

				bool selectLatest = tokens[0].Contains(SelectHighestSymbol) ||
				                    existsAllVersions && !tokens[0].Contains(SelectLowestSymbol);

				if (selectLatest && tokens[0].Contains(SelectLowestSymbol))
				{
					throw new FormatException(
						"Version query cannot contain \"^\" and \"_\" symbols at the same time.");
				}

				return new VersionQuery(aggressive: aggressive, selectLatest: selectLatest,
					includePreReleases: allowPreReleases,
					priority);
			}

			priority = SemanticVersionPriority.ResolvePriority(query);

			existsAllVersions =
				!priority.Any(p => p.Any(o => o.Any(a => string.IsNullOrEmpty(a.PreReleaseFilter))));

			// Without modifiers, queries are aggressive, leave pre-releases out, and pick the
			// highest version only in the filter-only case above.
			return new VersionQuery(aggressive: true, selectLatest: existsAllVersions, includePreReleases: false,
				priority);
		}

		public static bool TryParse(string value, out VersionQuery versionQuery)
		{
			versionQuery = null;
			try
			{
				versionQuery = Parse(value);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}

		public bool IsLatest()
		{
			return IsEmpty() && SelectLatest;
		}

		public static VersionQuery NewFromRange(VersionQuery query, bool aggressive, bool selectLatest, bool includePreReleases)
		{
			return new VersionQuery(aggressive, selectLatest, includePreReleases, query.Range);
		}

		public static VersionQuery Intersection(params VersionQuery[] queryList)
		{
			return Intersection(queryList.ToList());
		}

		/// <summary>
		/// Convert to version query with variables.
		/// </summary>
		public static VersionQueryWithVariables ToVersionQueryWithVariable(VersionQuery versionQuery)
		{
			if (versionQuery == null)
			{
				return null;
			}

			return VersionQueryWithVariables.Parse(versionQuery.ToString());
		}

		/// <summary>
		/// Conflicting ranges give null. Each flag is true if any query set it, so one aggressive
		/// query makes the result aggressive.
		/// </summary>
		public static VersionQuery Intersection(List<VersionQuery> queryList)
		{
			bool aggressive = false;
			bool selectLatest = false;
			bool includePreReleases = false;

			// Throws on an empty list, since there is no first query to start from.
			var rangeIntersection = SemanticVersionRangeIntersection.Intersection(queryList.Select(q => q.Range).ToList());

			if (rangeIntersection == null)
			{
				return null;
			}

			foreach (var q in queryList)
			{
				aggressive |= q.Aggressive;
				selectLatest |= q.SelectLatest;
				includePreReleases |= q.IncludePreReleases;
			}

			return new VersionQuery(aggressive, selectLatest, includePreReleases,
				rangeIntersection);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// Class contain method to test SemanticVersion agains range string (e.g.: '2.2.3 || >1.5').
    /// </summary>
    public static class SemanticVersionRange
    {
        /// <summary>
        /// "||"
        /// </summary>
        public const string OrSeparator = "||";

        /// <summary>
        /// "*-"
        /// </summary>
        public const string PreReleaseFilterOperator = "*-";

        /// <summary>
        /// "R"
        /// </summary>
        public const string ReleaseFilterOperator = "R";

        /// <summary>
        /// Order matters: two-character operators must come before "&lt;", "&gt;" and "=",
        /// otherwise "&lt;=1.0" would match "&lt;" and leave "=1.0" to be parsed as the version.
        /// </summary>
        private static readonly string[] Operations = new string[] {"<=", ">=", "<", ">", "=", PreReleaseFilterOperator, ReleaseFilterOperator};

        /// <summary>
        ///  Test if "version" is satisfied by range.
        /// </summary>
        public static bool Satisfies(SemanticVersion version, string range, bool allowPreRelease) => 
			Satisfies(version, ResolveRangeWithOr(range), allowPreRelease);

        /// <summary>
        ///  Test if "version" is satisfied by range (<see cref="OrRanges"/>).
        /// </summary>
        public static bool Satisfies(SemanticVersion version, OrRanges range, bool allowPreRelease)
		{
			// Any single AND group that accepts the version is enough, so the groups are tried in
			// list order and the first match returns.
			foreach (var andRanges in range)
			{
				// A group that itself names a pre-release of the same front, or carries a
				// pre-release filter, lets pre-releases through even when the caller did not ask
				// for them.
				bool allowPreLocal = allowPreRelease || ShouldAllowPreReleases(andRanges,version);
				if (Satisfies(version, andRanges, allowPreLocal))
				{
					return true;
				}
			}

			// An empty range accepts every release, and accepts pre-releases only when the caller
			// allows them.
			if (range.Count == 0)
			{
				if (allowPreRelease || string.IsNullOrWhiteSpace(version.PreRelease))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		///  Test if "version" is satisfied by range (<see cref="AndRanges"/>).
		/// </summary>
		public static bool Satisfies(SemanticVersion version, AndRanges range, bool allowPreRelease)
		{
			foreach (var item in range)
			{
				if (!item.Comparer(version, allowPreRelease))
				{
					return false;
				}
			}

			// An empty AND group still keeps pre-releases out unless they are allowed, matching
			// the empty OR case.
			if (range.Count==0 && !allowPreRelease)
			{
				if (!string.IsNullOrWhiteSpace(version.PreRelease))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Convert string to OrRanges object.<br/>
		/// Example, "3.6.0-b4 || >3.8"
		/// </summary>
		public static OrRanges ResolveRangeWithOr(string rangeString)
		{
			OrRanges ranges = new OrRanges();

			// Split takes the characters of "||" as separators, so a single "|" also separates,
			// and the empty pieces between two bars are dropped.
			string[] tokens = rangeString.Split(OrSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			foreach (string token in tokens)
			{
				var andRanges = ResolveRange(token);
				// Groups with no items are skipped, so an input made only of separators or blanks
				// yields an empty range, which accepts any release.
				if (andRanges.Count>0)
				{
					ranges.Add(andRanges);
				}
			}

			return ranges;
		}

		/// <summary>
		/// Convert string to AndRanges object. (only compare and only one or).<br/>
		/// Example, "3.6.0-b4" or ">=3.4".
		/// </summary>
		public static AndRanges ResolveRange(string rangeString)
		{
			var ranges = new AndRanges();

			// Items inside one group are separated by spaces and all must hold; repeated spaces
			// give no empty items.
			foreach (string token in rangeString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string operation = "";

				// Get operation.
				foreach (string operationTest in Operations)
				{
					if (token.StartsWith(operationTest))
					{
						operation=operationTest;
						break;
					}
				}

				// Everything after "*-" is the filter label, and it must pass the same pattern as
				// a version's pre-release part.
				if (operation == PreReleaseFilterOperator)
				{
					string preReleaseFilter = token.Substring(operation.Length);

					if (!SemanticVersion.AdditionalPattern.IsMatch(preReleaseFilter))
					{
						throw new SemanticVersionRangeException($"\"{preReleaseFilter}\" is not a valid pre-release label.");
					}

					ranges.Add(new RangeItem(operation, preReleaseFilter));
				}
				else if (operation == ReleaseFilterOperator)
				{
					ranges.Add(new RangeItem(operation, true));
				}
				else
				{
					var version = SemanticVersion.Parse(token.Substring(operation.Length));

					// A bare version becomes a half-open span from itself up to its incremented
					// form, e.g. "3.6" gives ">=3.6" and "<" the incremented version.
					if (operation == string.Empty)
					{
						ranges.Add(new RangeItem(">=", version));
						ranges.Add(new RangeItem("<", IncrementHelpers.IncrementSemanticVersion(version)));
					}
					else
					{
						ranges.Add(new RangeItem(operation, version));
					}
				}
			}

			return ranges;
		}

		/// <summary>
		/// Create compare function from filter operation string (*-, R).
		/// </summary>
		public static Func<SemanticVersion, bool, bool> GetFilterCompareFunc(string operation, string filter, bool onlyRelease) =>
			delegate (SemanticVersion version, bool allowPreRelease)
			{
				// A filter item matches pre-releases whose label starts with the filter; an "R"
				// item matches only releases. The allowPreRelease argument is not used here.
				return (!onlyRelease && version.IsPreRelease && version.PreRelease.StartsWith(filter) || onlyRelease && !version.IsPreRelease);
			};

		/// <summary>
		/// Create compare function from operation (e.g. ">=") and "Version".
		/// </summary>
		public static Func<SemanticVersion, bool, bool> GetComparerFunc(string operation, SemanticVersion versionQuery)
		{
			switch (operation)
			{
				case "<=":
					return delegate (SemanticVersion version, bool allowPreRelease)
					{
						return GetComparableVersion(version, versionQuery, allowPreRelease, out var gate) <= versionQuery && gate;
					};
				case ">=":
					return delegate (SemanticVersion version, bool allowPreRelease)
					{
						return GetComparableVersion(version, versionQuery, allowPreRelease, out var gate) >= versionQuery && gate;
					};
				case "<":
					return delegate (SemanticVersion version, bool allowPreRelease)
					{
						return GetComparableVersion(version, versionQuery, allowPreRelease, out var gate) < versionQuery && gate;
					};
				case ">":
					return delegate (SemanticVersion version, bool allowPreRelease)
					{
						return GetComparableVersion(version, versionQuery, allowPreRelease, out var gate) > versionQuery && gate;
					};
				case "=":
					return delegate (SemanticVersion version, bool allowPreRelease)
				{
					// "=" compares the full version, pre-release included, and ignores
					// allowPreRelease.
					return version.CompareTo(versionQuery) == 0;
				};
				default:
					throw new SemanticVersionRangeException($"Unknown operator ({operation}) in version query.");
			}
		}

		/// <summary>
		/// Returns the value to compare and sets gate to false when the version must be rejected.
		/// With pre-releases allowed, the version is returned unchanged. A pre-release is accepted
		/// only against a pre-release query with the same front part. Otherwise it is rejected, and
		/// a release is compared by its front part only.
		/// </summary>
		private static SemanticVersion GetComparableVersion(SemanticVersion version, SemanticVersion versionQuery, bool allowPreRelease,
			out bool gate)
		{
			gate = true;
			if (allowPreRelease)
			{
				return version;
			}

			if (versionQuery.IsPreRelease && version.IsPreRelease)
			{
				if (versionQuery.GetFront() != version.GetFront())
				{
					gate = false;
				}

				return version;
			}

			if (!versionQuery.IsPreRelease && version.IsPreRelease)
			{
				gate = false;
			}

			return version.GetFront();
		}

		private static bool ShouldAllowPreReleases(AndRanges andRanges, SemanticVersion semanticVersion)
		{
			if (!semanticVersion.IsPreRelease)
			{
				return false;
			}

			// Items are checked in order, so an "R" item found before a filter or a matching
			// pre-release item decides false.
			foreach (RangeItem range in andRanges)
			{
				if (range.OnlyRelease)
				{
					return false;
				}

				if (!string.IsNullOrWhiteSpace(range.PreReleaseFilter))
				{
					return true;
				}

				if (range.Version.IsPreRelease && range.Version.GetFront()==semanticVersion.GetFront())
				{
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Individual item in the composition of the AndRanges.<br/>
	/// Item to be compared has this structure: [Operator] [Version Name].<br/>
	/// e.g.: ">=3.0.0"
	/// </summary>
	public class RangeItem
	{
		/// <summary>
		/// Comparison operator.
		/// </summary>
		public string Operation{ get;}

		/// <summary>
		/// If not null, will be the version that will be used in comparison.
		/// </summary>
		public SemanticVersion Version { get; }

		/// <summary>
		/// If not null, will be the Filter of PreRelease that will be used in comparison. Ex. "*-BETA"
		/// </summary>
		public string PreReleaseFilter { get; }

		/// <summary>
		/// If true OnlyRelease is filter. That means that only versions that not are PreRelease will be selected.
		/// </summary>
		public bool OnlyRelease { get; }

		/// <summary>
		/// Built on first use and cached; the item's inputs are get-only, so the cached delegate
		/// stays valid.
		/// </summary>
		private Func<SemanticVersion, bool, bool> _comparer;

		/// <summary>
		/// Function that compare "version" with current "RangeItem". 
		/// </summary>
		public Func<SemanticVersion, bool, bool> Comparer =>
			_comparer ?? (_comparer =
				Version != null
					? SemanticVersionRange.GetComparerFunc(Operation, Version)
					: SemanticVersionRange.GetFilterCompareFunc(Operation, PreReleaseFilter, OnlyRelease));

		public RangeItem(string operation, string preReleaseFilter)
		{
			this.Operation = operation;
			this.PreReleaseFilter = preReleaseFilter;
		}

		public RangeItem(string operation, bool onlyRelease)
		{
			this.Operation = operation;
			this.OnlyRelease = onlyRelease;
		}

		public RangeItem(string operation, SemanticVersion version)
		{
			this.Operation = operation;
			this.Version = version;
		}

		/// <summary>
		/// A version item prints as operator plus version; a filter item prints as "*-" plus its
		/// label.
		/// </summary>
		public override string ToString() => OnlyRelease ? SemanticVersionRange.ReleaseFilterOperator : Operation + (Version??(object)PreReleaseFilter);
	}

	/// <summary>
	/// List of RangeItem.
	/// </summary>
	public class AndRanges : List<RangeItem>
	{
		public override string ToString() => string.Join(" ", this.Select(s => s.ToString()));
	}

	/// <summary>
	/// List of AndRanges.
	/// </summary>
	public class OrRanges : List<AndRanges>
	{
		public override string ToString() => string.Join(" || ", this.Select(o => o.ToString()));
	}

	/// <summary>
	/// SemanticVersionRange Exception
	/// </summary>
	public class SemanticVersionRangeException : SemanticVersionParseException
	{
		public SemanticVersionRangeException(string message) : base(message)
		{
		}
	}
}

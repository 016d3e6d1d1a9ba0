/*
 * Detects ${...} variable placeholders in raw version query text and converts between VersionQuery
 * and VersionQueryWithVariables. One compiled regex does all detection: it matches a name followed
 * by optional colon-separated alphanumeric functions, each with an optional alphanumeric argument
 * list, such as ${Name:func(a,b)}.
 */
using System.Text.RegularExpressions;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Packages
{
    public static class VariableResolverExtensions
    {
        private static readonly Regex VariableRegex = new Regex(@"\${(?<Name>[^}:]+)(?<Funcs>(:(?<Func>[a-zA-Z0-9]+)(\((?<Args>[a-zA-Z0-9,]*)\))?)*)?}", RegexOptions.Compiled);

        public static bool HasVariablesInRaw(string raw)
        {
            return VariableRegex.IsMatch(raw ?? string.Empty);
        }

        /// <summary>
        /// Without variables, this returns the parsed query's own text. With variables, it returns
        /// the raw text so the placeholders are kept. A null input gives null.
        /// </summary>
        public static string GetVersionQueryPreservingVariables(VersionQueryWithVariables unparsedQuery)
        {
            if (unparsedQuery == null)
            {
                return null;
            }

            if (!HasVariables(unparsedQuery))
            {
                return unparsedQuery.VersionQuery.ToString();
            }

            return unparsedQuery.RawVersionQuery;
        }

        public static bool HasVariables(this VersionQueryWithVariables query)
        {
            return VariableRegex.IsMatch(query?.RawVersionQuery ?? string.Empty);
        }

        public static bool IsResolved(this VersionQueryWithVariables query)
        {
            // A null query counts as resolved.
            return query == null || !query.HasVariables();
        }

        /// <summary>
        /// The conversion goes through the query's string form and parses it again as a query with
        /// variables.
        /// </summary>
        public static VersionQueryWithVariables ToVersionQueryWithVariable(this VersionQuery versionQuery)
        {
            if (versionQuery == null)
            {
                return null;
            }
            return VersionQueryWithVariables.Parse(versionQuery.ToString());
        }
    }
}

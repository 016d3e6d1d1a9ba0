/*
 * Keeps a version query as raw text next to its parsed VersionQuery, parsing only when the text
 * holds no variables and leaving VersionQuery null otherwise. While variables remain, IsEmpty and
 * IsLatest answer false from the raw text alone, and ToString falls back to the raw text.
 */
namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// Structure to wrap version query with variables like "!(+_VarName)" to "^*-_VarValue_a ** >=_VarValue_b.
    /// </summary>
    public class VersionQueryWithVariables
    {
        /// <summary>
        /// Final "VersionQuery" object, without Raw and Variables
        /// </summary>
        public VersionQuery VersionQuery { get; private set; }

        /// <summary>
        /// Un-resolved version query (with variables but not de-escaped)
        /// </summary>
        public string RawVersionQuery { get; private set; }

        /// <summary>
        /// A supplied versionQuery is used as given and not compared with the raw text; with none,
        /// a null raw string is stored as empty before parsing, and errors from VersionQuery.Parse
        /// propagate.
        /// </summary>
        public VersionQueryWithVariables(string rawVersionQuery, VersionQuery versionQuery)
        {
	        this.RawVersionQuery = rawVersionQuery?.Trim() ?? "";

            VersionQuery = versionQuery;

            if (versionQuery!=null)
            {
	            this.VersionQuery = versionQuery;
	            return;
            }

			if (!HasVariablesInRaw(this.RawVersionQuery))
			{
				this.VersionQuery = SemanticVersioning.VersionQuery.Parse(this.RawVersionQuery);
			}
			else
			{
				VersionQuery = null;
			}
		}

        /// <summary>
        /// Here RawVersionQuery is the query's own string form, and it stays null when versionQuery
        /// is null.
        /// </summary>
        public VersionQueryWithVariables(VersionQuery versionQuery)
        {
	        this.RawVersionQuery = versionQuery?.ToString();
	        VersionQuery = versionQuery;
        }

		private static bool HasVariablesInRaw(string raw)
        {
            return Packages.VariableResolverExtensions.HasVariablesInRaw(raw);
        }

        public static VersionQueryWithVariables Parse(string query)
        {
            return new VersionQueryWithVariables(query, null);
        }

        public bool IsEmpty()
        {
	        if (HasVariablesInRaw(this.RawVersionQuery))
	        {
                return false;
	        }

	        return (VersionQuery == null || VersionQuery.IsEmpty());
        }

        public bool IsLatest()
        {
	        if (HasVariablesInRaw(RawVersionQuery))
	        {
		        return false;
	        }

	        return (VersionQuery == null || VersionQuery.IsLatest());
		}

        public override string ToString()
		{
	        return VersionQuery?.ToString()??RawVersionQuery;
		}
	}
}

/*
 * Expands ${name} placeholders in a string from a dictionary of values, optionally passing each
 * value through a chain of version functions written as ${name:func(args):func2}. All matches are
 * found once up front and replaced from last to first. Each function is dispatched by name to a
 * VersionHelpers method.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace MelriVik.GoCurrent.Common.Packages
{
    public class VariableResolver
    {
        /// <summary>
        /// Name allows any text except '}' and ':'; each function is letters and digits with
        /// optional comma-separated alphanumeric arguments in parentheses, e.g. "${ver:parts(2)}".
        /// </summary>
        private static readonly Regex VariableRegex = new Regex(@"\$\{(?<Name>[^}:]+)(?<Funcs>(:(?<Func>[a-zA-Z0-9]+)(\((?<Args>[a-zA-Z0-9,]*)\))?)*)?\}", RegexOptions.Compiled);
        private static readonly Regex _funcRegex = new Regex(":(?<Func>[a-zA-Z0-9]+)(\\((?<Args>[a-zA-Z0-9,]*)\\))?", RegexOptions.Compiled);

        private class FunctionCall
        {
            public string Name { get; set; }
            public string[] Args { get; set; }
        }

        public static string ResolveVariablesInString(string value, Dictionary<string, string> resolveCache)
        {
            //Resolve variables
			var matches = VariableRegex.Matches(value);
			// Working backward keeps the Index of every earlier match valid after a replacement
			// changes the string length; inserted values are never scanned again.
			for (int i = matches.Count - 1; i >= 0; i--)
			{
				var match = matches[i];
				var key = match.Groups["Name"].Value;
			
				var functions = new List<FunctionCall>();
				if (match.Groups["Funcs"].Success) {
					// Group Func keeps only its last repetition in Value, so the whole Funcs text
					// is scanned again to get every call in order.
					var funcMatches = _funcRegex.Matches(match.Groups["Funcs"].Value);
					// Empty parentheses give an empty argument array, so "parts()" leaves the
					// value unchanged.
					functions.AddRange(
						funcMatches.Cast<Match>().Select(a => new { funcMatch = a, funcName = a.Groups["Func"].Value }).Select(a => new
						{
							a.funcMatch,
							a.funcName,
							args = a.funcMatch.Groups["Args"].Success && a.funcMatch.Groups["Args"].Value.Length > 0
								? a.funcMatch.Groups["Args"].Value.Split(',')
								: System.Array.Empty<string>()
						}).Select(a => new VariableResolver.FunctionCall()
						{
							Name = a.funcName,
							Args = a.args
						})
					);
				}

				// A missing key or a null value leaves the placeholder as written.
				if (resolveCache.TryGetValue(key, out string resolveString) && resolveString != null)
                {
					// Functions apply left to right: with ver = "1.2.3",
					// "${ver:nextminor:parts(2)}" gives "1.3.0" and then "1.3".
					foreach (var call in functions)
                    {
                        resolveString = ApplyFunction(call, resolveString);
                    }

					var newEnd = match.Index + match.Length;
					value = value.Substring(0, match.Index) + resolveString + value.Substring(newEnd);
                }
            }
            return value;
        }
        
        private static string ApplyFunction(FunctionCall function, string input)
        {
            // Names match case-insensitively, so "NextMajor" works like "nextmajor"; any other
            // name throws NotSupportedException, which ends the whole resolution.
            switch (function.Name.ToLowerInvariant())
            {
                case "parts":
                    return VersionHelpers.GetVersionParts(input, function.Args);
                case "nextmajor":
                    return VersionHelpers.GetNextMajor(input);
                case "currentmajor":
                    return VersionHelpers.GetCurrentMajor(input);
                case "nextminor":
                    return VersionHelpers.GetNextMinor(input);
                case "currentminor":
                    return VersionHelpers.GetCurrentMinor(input);
                case "nextpatch":
                    return VersionHelpers.GetNextPatch(input);
                case "nextprerelease":
                    return VersionHelpers.GetNextPreRelease(input);
            }

            throw new System.NotSupportedException($"Unknown function: {function.Name}");
        }
    }
}

/*
 * Wraps an OrRanges parsed from a "||"-separated range string and prints it back through
 * OrRanges.ToString.
 */
namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    /// <summary>
    /// Wrap OrRanges. For normal scenarios uses this more user-friendly class.
    /// </summary>
    public class VersionRange
    {
        /// <summary>
        /// Version Range.
        /// </summary>
        public OrRanges Range { get; }

        private VersionRange(OrRanges range)
        {
	        Range = range;
        }
        public static VersionRange Parse(string value) => new VersionRange(SemanticVersionRange.ResolveRangeWithOr(value));

        /// <summary>
        /// Both catches handle parse failures, the range exception being a kind of
        /// SemanticVersionParseException; any other exception propagates to the caller.
        /// </summary>
        public static bool TryParse(string value, out VersionRange versionRange)
        {
	        versionRange = null;

	        try
	        {
		        versionRange = Parse(value);
	        }
	        catch (SemanticVersionRangeException)
	        {
		        return false;
	        }
	        catch (SemanticVersionParseException)
	        {
		        return false;
	        }

	        return true;
        }

        public override string ToString() => Range.ToString();
    }
}

namespace MelriVik.GoCurrent.Common.SemanticVersioning
{
    public static class IncrementHelpers
    {
        /// <summary>
        /// The next version at the precision the version was written with, used as the open upper
        /// end of a bare range item: "3.6" gives "3.7", "3.6.1" gives "3.6.2", "3.6.0-b4" gives
        /// "3.6.1".
        /// </summary>
        public static SemanticVersion IncrementSemanticVersion(SemanticVersion version) => version.IncrementLastPart();
    }
}

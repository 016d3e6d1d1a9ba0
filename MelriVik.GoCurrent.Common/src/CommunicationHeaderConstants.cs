namespace MelriVik.GoCurrent.Common
{
    /// <summary>
    /// Names of the HTTP headers the package server adds to its answers.
    /// </summary>
    public static class CommunicationHeaderConstants
    {
        public const string UsHeaderPrefix = "X-UpdateService-";

        /// <summary>
        /// The header name for a value of the server: "compressedHash" gives
        /// "X-UpdateService-compressedHash".
        /// </summary>
        public static string GetUsHeaderKey(string key) => UsHeaderPrefix + key;
    }
}

namespace MelriVik.Libraries.Logger
{
    public enum LogLevel
    {
        Debug = 0, // debug-level messages
        Informational = 1, // informational messages
        Warning = 2, // warning conditions
        Error = 3, // error conditions
        /// <summary>
        /// Above Error, so a minimum of None drops every entry.
        /// </summary>
        None = 4
    }
}

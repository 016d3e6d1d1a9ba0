/*
 * Holds an error message with its ordinary and script stack traces.
 */
namespace MelriVik.GoCurrent.Common.Models
{
    public class ErrorReport
    {
        public string Message { get; set; }

        public string ScriptStackTrace { get; set; }

        public string StackTrace { get; set; }
    }
}

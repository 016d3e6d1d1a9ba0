/*
 * Exception with a fixed message saying another install is already in progress.
 */
namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class AnotherInstallInProgress : GoCurrentException
    {
        public AnotherInstallInProgress() : base("Another install process is already in progress, please try again later.") { }
    }
}

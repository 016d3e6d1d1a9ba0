/*
 * Declares an empty class that holds no state and does no work.
 */
namespace MelriVik.GoCurrent.Client.Common
{
    public class InstallerServerSelector
    {
        public InstallerServerSelector()
        {
        }
    }
}

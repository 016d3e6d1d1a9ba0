/*
 * Declares a callback delegate for package progress and the mutable record it receives; nothing
 * here raises the event or checks the values.
 */
namespace Client.Common.Agent.Models
{
    public class PackageEvents
    {
        public delegate void PackageProgressHandler(PackageProgress progress);
    }

    public class PackageProgress
    {
        public string Id { get; set; }
        public MelriVik.GoCurrent.Client.Common.Packages.CommandType CommandType { get; set; }
        public string Activity { get; set; }
        public string Status { get; set; }
        public int Percent { get; set; }
        public bool Indeterminate { get; set; }
    }
}

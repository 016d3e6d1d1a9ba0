using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Common.Downloader
{
    /// <summary>
    /// A progress bar of the wizard or of a cmdlet: values are set, then Update shows them.
    /// </summary>
    public interface IProgressBar
    {
        string Activity { get; set; }
        string Status { get; set; }
        int Percent { get; set; }
        bool Indeterminate { get; set; }
        bool Error { get; set; }

        Task Show();
        Task Update();
        Task Remove();
    }
}

/*
 * Backing data bound by the installing page: its title, the restart option, the
 * Windows-Update-sensitivity flag and a bindable collection of progress bars.
 */
using System.Collections.ObjectModel;

namespace MelriVik.GoCurrent.Client.Wizard.InstallingView
{
    public class InstallingViewModel
    {
        public string Title { get; set; } = "Install in Progress";
        public bool RestartComputer { get; set; }
        public bool ContainsWindowsUpdateSensitivePackages { get; set; }
        public ObservableCollection<ProgressBarModel> ProgressBars { get; set; } = new();
    }
}

/*
 * Holds the update-strategy text that the options form edits and that is handed back to the
 * overview page.
 */
namespace MelriVik.GoCurrent.Client.Wizard.InstallOptionsView
{
    public class InstallOptionsViewModel : IViewModel
    {
        public InstallOptionsViewModel(string updateStrategy)
        {
            UpdateStrategy = updateStrategy;
        }

        public string UpdateStrategy { get; set; }
    }
}

/*
 * Data for the optional-dependencies screen: each offered package with its check state, and the
 * install item they belong to.
 */
using System.Collections.ObjectModel;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.OptionalPackagesView
{
    public class OptionalPackageModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// OptionalPackagesPage reads this flag to decide which optional packages join the install.
        /// </summary>
        public bool Checked { get; set; }
        /// <summary>
        /// The dependency's original query, passed on to PrepareInstall when the package is
        /// checked.
        /// </summary>
        public PackageQuery PackageQuery { get; set; }
    }

    public class OptionalPackagesViewModel : IViewModel
    {
        public InstallItemModel InstallItemModel { get; set; }
        public ObservableCollection<OptionalPackageModel> Packages { get; set; }
    }
}

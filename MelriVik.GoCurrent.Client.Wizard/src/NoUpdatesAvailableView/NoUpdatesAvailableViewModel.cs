/*
 * View model for the screen shown when there is nothing new to install. It exposes the chosen
 * package, a version query, a flag for the latest-version section, and the name of the update
 * strategy in force. The bindable properties raise PropertyChanged. GetViewModel fills the model
 * from an InstallInstruction, taking strategies from the cache of already installed packages.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.NoUpdatesAvailableView
{
    public class NoUpdatesAvailableViewModel : IViewModel, INotifyPropertyChanged
    {
        private string _updateStrategyOverview;

        public string PackageId { get; set; }
        public PackageQuery Package { get; set; }

        private bool _showLatestVersionSection;
        private string _versionQuery;

        public bool ShowLatestVersionSection
        {
            get { return _showLatestVersionSection; }
            set
            {
                _showLatestVersionSection = value;
                // Raises the notification on every set, even when the value is unchanged, unlike
                // UpdateStrategyOverview.
                OnPropertyChanged();
            }
        }

        public string VersionQuery
        {
            get { return _versionQuery; }
            set
            {
                _versionQuery = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string UpdateStrategyOverview
        {
            get { return _updateStrategyOverview; }
            set
            {
                if (_updateStrategyOverview != value)
                {
                    _updateStrategyOverview = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The strategy comes from the selected package if it is installed with a non-Default
        /// strategy. Failing that, it comes from any installed package with one, else it is
        /// "Manual". The selected package is the first one not marked NotSelected, or else the
        /// first at all. An empty Install list leaves PackageId and Package null.
        /// </summary>
        public static NoUpdatesAvailableViewModel GetViewModel(InstallInstruction installInstruction)
        {
            var selectedPackage = installInstruction.Install.FirstOrDefault(x => !x.NotSelected);
            if (selectedPackage == null)
            {
                selectedPackage = installInstruction.Install.FirstOrDefault();
            }

            string updateStrategyOverview = null;
            if (selectedPackage != null)
            {
                // Example: if the selected package is installed with the Default strategy and
                // another installed package has a non-Default one, this yields null and the next
                // step takes that other package's strategy.
                updateStrategyOverview = installInstruction.Cache.AlreadyInstalledPackages.FirstOrDefault(p => p.Package.Id == selectedPackage.Id && p.UpdateStrategy != UpdateStrategy.Default)?.UpdateStrategy.ToString();
            }

            if (updateStrategyOverview == null)
            {
                // The "Manual" fallback applies when no installed package has a non-Default
                // strategy, which includes an empty cache.
                updateStrategyOverview = installInstruction.Cache.AlreadyInstalledPackages.FirstOrDefault(p => p.UpdateStrategy != UpdateStrategy.Default)?.UpdateStrategy.ToString() ?? "Manual";
            }

            // The initializer writes the backing field directly, so building the object raises no
            // PropertyChanged.
            return new NoUpdatesAvailableViewModel
            {
                _updateStrategyOverview = updateStrategyOverview,
                PackageId = selectedPackage?.Id,
                Package = selectedPackage
            };
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name, so the setters call this with
            // no argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

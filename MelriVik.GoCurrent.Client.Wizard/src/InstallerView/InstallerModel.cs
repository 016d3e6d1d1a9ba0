using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Client.Wizard.InstallerView
{
    public class InstallerModel
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One row on the installer page; its button passes this object itself as the command
    /// parameter.
    /// </summary>
    public class InstallItemModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PostName { get; set; }
        /// <summary>
        /// if none are found, no new installs can be had
        /// </summary>
        public bool NoGo { get; set; }
        /// <summary>
        /// if this is something that can be installed; or can be updated
        /// </summary>
        public bool Go { get; set; }
        /// <summary>
        /// if the package is already installed, and there are updates available
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// An invalid first item is never auto-selected when the page is opened with selectFirst.
        /// </summary>
        public bool IsInvalid { get; set; }
        public string Text { get; set; }
        public List<PackageQuery> PackageQueries { get; set; }
        public UpdateInstanceMode UpdateInstanceMode { get; set; }
        public Dictionary<string, Dictionary<string, string>> Arguments { get; set; }
        /// <summary>
        /// This is enumerated without a null check when IsUpdate is false, so new installs need it
        /// set, even if empty.
        /// </summary>
        public List<PackageQuery> OptionalDependencies { get; set; }
    }

    public class InstallerViewModel : IViewModel
    {
        public InstallerModel SetupBundle { get; set; }
        public ObservableCollection<InstallItemModel> Packages { get; set; }
        public ICommand SelectPackageCommand { get; set; }
    }
}

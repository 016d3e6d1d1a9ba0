/*
 * A PackageHistory row that also holds child IPackage entries; the history page fills these to
 * group instance records that share a name and date.
 */
using System.Collections.ObjectModel;
using MelriVik.GoCurrent.Client.Common.Interfaces;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView
{
    public class InstalledPackagesHistoryModel : PackageHistory, IPackage
    {
        public ObservableCollection<IPackage> PackageHistories { get; set; } = new ObservableCollection<IPackage>();
    }
}

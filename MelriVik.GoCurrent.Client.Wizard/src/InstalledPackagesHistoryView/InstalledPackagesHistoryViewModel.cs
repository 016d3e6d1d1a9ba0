/*
 * Holds the history rows the page binds to, as one observable collection.
 */
using System.Collections.ObjectModel;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView
{
	public class InstalledPackagesHistoryViewModel
	{
		public ObservableCollection<InstalledPackagesHistoryModel> InstalledPackagesHistoryModels { get; set; } = new ObservableCollection<InstalledPackagesHistoryModel>();
	}
}

/*
 * Bindable state for the installed-packages view: separate observable lists of instances,
 * packages, other packages and files with errors, plus the commands that list items invoke.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelriVik.GoCurrent.Client.Wizard.InstallerView;
using MelriVik.GoCurrent.Client.Wizard.RemovePackageView;
using MelriVik.GoCurrent.Common.FileRegistry;
using Language = MelriVik.GoCurrent.Client.Wizard.Languages.English;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
	public class InstalledPackagesViewModel
	{
		/// <summary>
		/// Typed as the interface; ViewHistoryCommand implements it and reports the clicked item's
		/// name through its ViewHistoryCommanded event.
		/// </summary>
		public IViewHistoryCommand ViewHistory { get; set; }
		public ObservableCollection<InstalledInstanceModel> Instances { get; set; } = new ObservableCollection<InstalledInstanceModel>();
		public ObservableCollection<InstalledPackageModel> Packages { get; set; } = new ObservableCollection<InstalledPackageModel>();
		public ObservableCollection<InstalledPackageModel> Other { get; set; } = new ObservableCollection<InstalledPackageModel>();
		public ObservableCollection<FileNameInfo> FilesWithErrors { get; set; } = new ObservableCollection<FileNameInfo>();
		public ICommand RemoveCommand { get; set; }
		public ICommand CheckForUpdatesCommand { get; set; }
		public ICommand InstallOptions { get; set; }
	}
}

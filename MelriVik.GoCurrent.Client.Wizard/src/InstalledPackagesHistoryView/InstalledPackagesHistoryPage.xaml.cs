/*
 * Builds and filters the installed-packages history page. GetViewModel reads history records from
 * WizardService client data, turns package records into rows, merges instance records that share a
 * name and date into one row, and sorts the rows newest first. The result becomes the DataContext.
 * A copy of the rows is kept so the filter can rebuild the bound collection from the full list
 * after earlier filtering has removed items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Interfaces;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Wizard.Forms;
using MelriVik.GoCurrent.Common.Utils;
using Form = MelriVik.Modules.Forms.Form;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesHistoryView
{
	/// <summary>
	/// Interaction logic for InstalledPackagesHistoryPage.xaml
	/// </summary>
	public partial class InstalledPackagesHistoryPage : System.Windows.Controls.Page
	{
		private List<InstalledPackagesHistoryModel> _allHistoryModels;
		private readonly InstalledPackagesHistoryViewModel _viewModel;
		private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization()
		{
			WizardMode = false,
		};
		public InstalledPackagesHistoryPage()
		{
			InitializeComponent();
			ButtonService.Instance.RegisterButtons(this, _buttonCustomization);
			_viewModel = GetViewModel();
			_allHistoryModels = new List<InstalledPackagesHistoryModel>(_viewModel.InstalledPackagesHistoryModels);
			DataContext = _viewModel;
			FilterTextBox.TextChanged += OnFilterTextBoxTextChanged_NoDataValueDisplay;
		}

		public InstalledPackagesHistoryPage(object filterInput) : this()
		{
			// This runs after the full constructor, so setting Text raises TextChanged with the
			// data already loaded; a null filterInput throws NullReferenceException.
			FilterTextBox.Text = filterInput.ToString();
		}
		public InstalledPackagesHistoryViewModel GetViewModel()
		{
			var model = new InstalledPackagesHistoryViewModel();
			var installedPackages = WizardService.Instance.ClientData.Data.InstalledPackagesHistory;

			// Any exception stops the build and returns the partly filled model. The warning is
			// logged only when the history is null or empty; a null history ends up here because
			// Where throws ArgumentNullException.
			try
			{
				Func<IPackage, bool> whereIsPackage = p => p.IsInstance == false;
				GetPackages(model, installedPackages, whereIsPackage);
				Func<IPackage, bool> whereIsInstance = p => p.IsInstance;
				GetInstances(model, installedPackages, whereIsInstance);
				Func<InstalledPackagesHistoryModel, DateTime> orderByDateTime = p => p.Date;
				// Replaces the collection with a new one sorted by Date descending; rows with
				// equal dates keep their insertion order because OrderByDescending is stable.
				model.InstalledPackagesHistoryModels = new ObservableCollection<InstalledPackagesHistoryModel>(model.InstalledPackagesHistoryModels.OrderByDescending(orderByDateTime));
			}
			catch (Exception)
			{
				// List of installed packages history empty 
				if (installedPackages == null || installedPackages.Count == 0)
				{
					MelriVik.Libraries.Logger.Log.Instance.Warning("No client data history available in this system.");
				}
			}
			return model;
		}

		private void GetPackages(InstalledPackagesHistoryViewModel viewModel, IEnumerable<IPackage> packageHistory, Func<IPackage, bool> whereIsPackage)
		{
			var getPackages = packageHistory.Where(whereIsPackage);
			foreach (var package in getPackages)
			{
				viewModel.InstalledPackagesHistoryModels.Add(GetInstalledPackagesHistoryModel(package));
			}

		}

		private void GetInstances(InstalledPackagesHistoryViewModel viewModel, IEnumerable<IPackage> packageHistory, Func<IPackage, bool> whereIsInstance)
		{
			var getInstances = packageHistory.Where(whereIsInstance);
			foreach (var instance in getInstances)
			{
				// Matches an existing instance row with the same InstanceName and Date; package
				// rows never match.
				Func<InstalledPackagesHistoryModel, bool> whereIsPackageHistoryOfCurrentInstance = p => p.InstanceName == instance.InstanceName && p.Date == instance.Date && p.IsInstance == true;
				var instanceToViewModel = GetInstalledPackagesHistoryModel(instance);

				// Example: three records for instance A, all at time T. The first finds no row, so
				// it becomes a row that lists itself as its first child. The second and third are
				// appended as children, giving one row with three children. The check below runs
				// after this add, but a match still exists then, so a matched record never also
				// becomes a row.
				if (viewModel.InstalledPackagesHistoryModels.Where(whereIsPackageHistoryOfCurrentInstance).Count() > 0)
				{
					viewModel.InstalledPackagesHistoryModels.Where(whereIsPackageHistoryOfCurrentInstance).FirstOrDefault().PackageHistories.Add(instanceToViewModel);
				}
				if (viewModel.InstalledPackagesHistoryModels.Where(whereIsPackageHistoryOfCurrentInstance).Count() == 0)
				{
					instanceToViewModel.PackageHistories.Add(instanceToViewModel);
					viewModel.InstalledPackagesHistoryModels.Add(instanceToViewModel);
				}
			}
		}
		/// <summary>
		/// Copies the shared fields into a new model, whose PackageHistories starts empty.
		/// </summary>
		private InstalledPackagesHistoryModel GetInstalledPackagesHistoryModel(IPackage package) =>
			new InstalledPackagesHistoryModel()
			{
				PackageId = package.PackageId,
				PackageName = package.PackageName,
				Date = package.Date,
				Version = package.Version,
				PreviousVersion = package.PreviousVersion,
				IsInstance = package.IsInstance,
				InstanceName = package.InstanceName,
				Process = package.Process,
				ProcessType = package.ProcessType,
				ProcessTypeVersion = package.ProcessTypeVersion
			};
		private void OnFilterTextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Example: "Foo  bar" gives the words "foo", "" and "bar". The empty word matches
			// every name, so a blank filter keeps every row. A row stays only if each word occurs
			// in its PackageName, or in its InstanceName for instance rows; child entries are not
			// searched.
			var filter = FilterTextBox.Text.ToLower();
			string[] filterWords = filter.Trim().Split(' ');

			var filteredList = _allHistoryModels.Where(p => filterWords.All(w =>
				!p.IsInstance && p.PackageName.ToLower().Contains(w) ||
				p.IsInstance && p.InstanceName.ToLower().Contains(w))).ToList();
			// Refills the bound collection in place, so the binding keeps the same object.
			_viewModel.InstalledPackagesHistoryModels.Clear();
			foreach (var item in filteredList)
			{
				_viewModel.InstalledPackagesHistoryModels.Add(item);
			}
		}
		private void OnFilterTextBoxTextChanged_NoDataValueDisplay(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Shows the empty-state element whenever the bound collection has no rows after the
			// text change.
			NoValueDisplay.Visibility =
				_viewModel.InstalledPackagesHistoryModels.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}

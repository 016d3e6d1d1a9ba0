/*
 * Builds a WPF page that lists what the wizard's package registry has installed, in three groups:
 * named instances with their packages, selected packages without an instance, and other unselected
 * packages. The constructor builds the view model, keeps unfiltered copies of its lists and starts
 * background update checks, which move each instance and selected package from Loading to a final
 * status. The filter box rebuilds the view model lists from those copies, while the update checks
 * and the Loaded handler work on the copies. While the checks run, the shared servers cache gets a
 * credential provider that asks the user to log in on the UI thread, and the earlier provider is
 * put back afterwards.
 */
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.FileRegistry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MelriVik.GoCurrent.Client.Wizard.InstalledPackagesView
{
    /// <summary>
    /// Interaction logic for InstalledPackagesPage.xaml
    /// </summary>
    public partial class InstalledPackagesPage : Page
    {
        /// <summary>
        /// Bound as the DataContext; its collections are what the page shows, and the filter
        /// rebuilds them.
        /// </summary>
        private readonly InstalledPackagesViewModel _viewModel;
        private readonly ObservableCollection<InstalledInstanceModel> _instances;
        private readonly ObservableCollection<InstalledPackageModel> _packages;
        private readonly ObservableCollection<InstalledPackageModel> _other;
        private readonly ObservableCollection<FileNameInfo> _filesWithErrors;

        /// <summary>
        /// Raised by OnViewHistoryCommand; the second constructor subscribes the caller's handler
        /// to it.
        /// </summary>
        private event RoutedEventHandler ViewHistoryCommand;

        public InstalledPackagesPage()
        {
            this.InitializeComponent();
            // _buttonCustomization is set by a field initializer, so it already has its value here
            // even though it is declared further down.
            ButtonService.Instance.RegisterButtons(this, this._buttonCustomization);
            this._viewModel = GetViewModel();
            // These copies keep the full, unfiltered lists. The filter rebuilds the view model
            // collections from them, and both hold the same model objects, so status changes show
            // up in either; the update checks walk these copies, which the filter never changes.
            this._instances = new ObservableCollection<InstalledInstanceModel>(this._viewModel.Instances);
            this._packages = new ObservableCollection<InstalledPackageModel>(this._viewModel.Packages);
            this._other = new ObservableCollection<InstalledPackageModel>(this._viewModel.Other);
            this._filesWithErrors = new ObservableCollection<FileNameInfo>(this._viewModel.FilesWithErrors);
            this.DataContext = this._viewModel;
            // Not awaited: the constructor returns while the checks run, and rows show Loading
            // until each result is dispatched back. The copies above must exist first, since the
            // checks walk them.
            this.UpdateRequired();

            // Loaded can fire each time the page enters the visual tree, so VersionQuery values
            // are re-read from the registry on each load.
            Loaded += this.OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshVersionQueries();
        }

        /// <summary>
        /// Copies VersionQuery from the registry onto the row models. Top-level packages match by
        /// Id among entries with a blank instance name; instance packages match by Id among entries
        /// with exactly that instance name. Models with no match keep their value, and the Other
        /// list is not refreshed.
        /// </summary>
        private void RefreshVersionQueries()
        {
            var packages = WizardService.Instance.PackageRegistry.GetAllInstalled();
            foreach (var package in _packages)
            {
                var pkg = packages.FirstOrDefault(p => p.Package.Id == package.Id && string.IsNullOrWhiteSpace(p.Package.InstanceName));
                if (pkg != null)
                {
                    package.VersionQuery = pkg.Package.VersionQuery;
                }
            }
            foreach (var instance in _instances)
            {
                // Materialised once per instance so the inner lookup does not filter the whole
                // registry for every package.
                var pkgs = packages.Where(p => p.Package.InstanceName == instance.InstanceName).ToList();
                foreach (var package in instance.Packages)
                {
                    var pkg = pkgs.FirstOrDefault(p => p.Package.Id == package.Id);
                    if (pkg != null)
                    {
                        package.VersionQuery = pkg.Package.VersionQuery;
                    }
                }
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the view model and its history wiring
        /// exist before the caller's handler is added.
        /// </summary>
        public InstalledPackagesPage(RoutedEventHandler onInstalledPackageHistory) : this()
        {
            this.ViewHistoryCommand += onInstalledPackageHistory;
        }

        protected virtual void OnViewHistoryCommand(object sender, RoutedEventArgs e)
        {
            // The event is read when the call happens, so a handler added after GetViewModel wired
            // this method still receives it.
            this.ViewHistoryCommand?.Invoke(sender, e);
        }

        private readonly ButtonCustomization _buttonCustomization = new ButtonCustomization()
        {
            WizardMode = false,
        };
        /// <summary>
        /// Reads the registry once and sorts its entries. Entries with a blank instance name go to
        /// Packages when Selected and to Other when not, except the id "system". Each distinct
        /// non-blank instance name becomes one instance row.
        /// </summary>
        public InstalledPackagesViewModel GetViewModel()
        {
            var model = new InstalledPackagesViewModel()
            {
                ViewHistory = new ViewHistoryCommand(),
                RemoveCommand = new RemoveCommand(this),
                CheckForUpdatesCommand = new CheckForUpdatesCommand(this)
            };

            model.ViewHistory.ViewHistoryCommanded += this.OnViewHistoryCommand;

            var packages = WizardService.Instance.PackageRegistry.GetAllInstalled();
            foreach (FileNameInfo fileWithErrors in WizardService.Instance.PackageRegistry.GetAllInstalledPackagesWithErrors())
            {
                model.FilesWithErrors.Add(fileWithErrors);
            }

            // Distinct and ordered, so each instance gets exactly one row, in name order.
            var instanceNames = packages.Where(p => !string.IsNullOrWhiteSpace(p.Package.InstanceName))
                .Select(p => p.Package.InstanceName)
                .Distinct()
                .OrderBy(i => i);

            foreach (var package in packages.Where(p => string.IsNullOrWhiteSpace(p.Package.InstanceName) && p.Package.Selected).OrderBy(p => p.Package.Name))
            {
                var packageModel = GetPackageModel(package);
                // Removable only with a non-blank Hash and when no installed entry, whether in an
                // instance or not, lists this Id as a dependency; the PackageId match is exact.
                packageModel.CanRemove = !string.IsNullOrWhiteSpace(package.Package.Hash) && !packages.Any(i => i.Package.Dependencies.Any(d => d.PackageId == packageModel.Id));
                // Stays Loading until UpdateRequiredPackages sets a result.
                packageModel.UpdateRequired = UpdateRequiredEnum.Loading;
                model.Packages.Add(packageModel);
            }

            foreach (var instanceName in instanceNames)
            {
                var instancePackages = packages.Where(p => p.Package.InstanceName == instanceName).OrderBy(p => p.Package.Name).ToList();
                // The instance takes the strategy of its first selected package in name order
                // whose strategy is not Default, else Binary. Example: A selected with Default and
                // B selected with some other strategy gives the instance B's strategy.
                UpdateStrategy? updateStrategy = instancePackages.FirstOrDefault(p => p.Package.Selected && p.UpdateStrategy != UpdateStrategy.Default)?.UpdateStrategy;
                var instanceModel = new InstalledInstanceModel()
                {
                    InstanceName = instanceName,
                    UpdateStrategy = updateStrategy.GetValueOrDefault(UpdateStrategy.Binary),

                    DateInstalled = instancePackages.Min(i => i.DateTimeInstall)?.ToString() ?? "",
                    DateUpdated = instancePackages.Max(i => i.DateTimeUpdate)?.ToString() ?? "",
                    UpdateRequired = UpdateRequiredEnum.None,
                };
                // Replaces the None from the initializer; the row shows Loading until
                // UpdateRequiredInstances reports.
                instanceModel.UpdateRequired = UpdateRequiredEnum.Loading;
                // GetPackageModels yields lazily; AddRange enumerates it here, building one model
                // per entry.
                instanceModel.Packages.AddRange(GetPackageModels(instancePackages));
                model.Instances.Add(instanceModel);
            }

            foreach (var package in packages.Where(p => string.IsNullOrWhiteSpace(p.Package.InstanceName) && !p.Package.Selected && p.Package.Id != "system").OrderBy(p => p.Package.Name))
            {
                var packageModel = GetPackageModel(package);
                // Unlike top-level packages, no Hash is needed here; only the dependency check
                // applies.
                packageModel.CanRemove = !packages.Any(i => i.Package.Dependencies.Any(d => d.PackageId == packageModel.Id));
                model.Other.Add(packageModel);
            }

            return model;
        }

        static private IEnumerable<InstalledPackageModel> GetPackageModels(IEnumerable<PackageContext> packages)
        {
            foreach (var pkg in packages)
            {
                yield return GetPackageModel(pkg);
            }
        }

        /// <summary>
        /// Maps one registry entry to a row model with no update status; callers set CanRemove and
        /// any Loading state. Missing dates become empty strings.
        /// </summary>
        static private InstalledPackageModel GetPackageModel(PackageContext package)
        {
            InstalledPackageModel packageModel = new InstalledPackageModel()
            {
                Id = package.Package.Id,
                Name = package.Package.Name,
                Version = package.Package.Version,
                Selected = package.Package.Selected,
            };
            packageModel.SelectedString = package.Package.Selected ? " ✓" : "";
            packageModel.VersionQuery = package.Package.VersionQuery;
            packageModel.UpdateStrategy = package.UpdateStrategy;
            packageModel.ServerSourceGuid = package.ServerSourceGuid;
            packageModel.DateInstalled = package.DateTimeInstall?.ToString() ?? "";
            packageModel.DateUpdated = package.DateTimeUpdate?.ToString() ?? "";
            packageModel.UpdateRequired = UpdateRequiredEnum.None;

            return packageModel;
        }

        /// <summary>
        /// Lowercases the text and splits it on single spaces; an item stays only if every word is
        /// a prefix or substring of its name, or for packages of its name or Id. Blank text yields
        /// one empty word, which every name starts with, so everything shows; doubled spaces also
        /// yield empty words that match everything.
        /// </summary>
        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filterText = FilterTextBox.Text.ToLower();
            var filterWords = filterText.Trim().Split(' ');
            // The copies are null until the constructor assigns them after InitializeComponent, so
            // a TextChanged raised earlier leaves the lists untouched.
            if (_instances != null)
            {
                var instances = _instances.Where(i => filterWords.All(word => i.InstanceName.StartsWith(word, StringComparison.OrdinalIgnoreCase) || i.InstanceName.ToLower().Contains(word)))
                    .OrderByDescending(i => filterWords.Any(word => i.InstanceName.StartsWith(word, StringComparison.OrdinalIgnoreCase)))
                    .ThenBy(i => filterWords.Any(word => !i.InstanceName.StartsWith(word, StringComparison.OrdinalIgnoreCase) && i.InstanceName.ToLower().Contains(word)))
                    .ToList();

                // Cleared and refilled in place, so the view stays bound to the same collection
                // objects.
                _viewModel.Instances.Clear();
                foreach (var i in instances)
                {
                    _viewModel.Instances.Add(i);
                }
            }
            if (_packages != null)
            {
                // Same rule and ordering as for instances, but a word may match either the Name or
                // the Id.
                var packages = _packages.Where(p => filterWords.All(word => p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Name.ToLower().Contains(word) || p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Id.ToLower().Contains(word)))
                    .OrderByDescending(p => filterWords.Any(word => p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase)))
                    .ThenBy(p => filterWords.Any(word => (!p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) && p.Name.ToLower().Contains(word)) || (!p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase) && p.Id.ToLower().Contains(word))))
                    .ToList();

                _viewModel.Packages.Clear();
                foreach (var p in packages)
                {
                    _viewModel.Packages.Add(p);
                }
            }
            if (_other != null)
            {
                var other = _other.Where(p => filterWords.All(word => p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Name.ToLower().Contains(word) || p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Id.ToLower().Contains(word)))
                    .OrderByDescending(p => filterWords.Any(word => p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) || p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase)))
                    .ThenBy(p => filterWords.Any(word => (!p.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) && p.Name.ToLower().Contains(word)) || (!p.Id.StartsWith(word, StringComparison.OrdinalIgnoreCase) && p.Id.ToLower().Contains(word))))
                    .ToList();

                _viewModel.Other.Clear();
                foreach (var p in other)
                {
                    _viewModel.Other.Add(p);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and checks instances one at a time. Each status is set
        /// through the dispatcher, so the bound properties change on the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateRequiredInstances()
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                foreach (var instance in _instances)
                {
                    // A failure marks only this instance, and the loop goes on to the next one.
                    try
                    {
                        // One query per package that has a VersionQuery, with the Id trimmed and
                        // lowercased, limited to the package's source server when known and given
                        // an empty server list otherwise.
                        var queries = instance.Packages.Where(p => p.VersionQuery != null).Select(p => new PackageQuery()
                        {
                            Id = p.Id.Trim().ToLower(),
                            VersionQuery = p.VersionQuery,
                            InstanceName = instance.InstanceName,
                            Servers = p.ServerSourceGuid.HasValue ? new Guid[] { p.ServerSourceGuid.Value } : Array.Empty<Guid>()
                        }).ToList();

                        // Runs synchronously on the pool thread, so a slow server delays only this
                        // loop and not the UI.
                        var updatesAvailable = WizardService.Instance.PackageEngine.CheckForUpdates(queries);

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            instance.UpdateRequired = updatesAvailable ? UpdateRequiredEnum.Updated : UpdateRequiredEnum.None;
                        });
                    }
                    catch (Exception ex)
                    {
                        // A LoginRequiredException anywhere in the chain marks LoginRequired;
                        // any other failure marks Error.
                        if (ex.EnumerateAll().OfType<LoginRequiredException>().Any())
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                instance.UpdateRequired = UpdateRequiredEnum.LoginRequired;
                            });

                            Console.WriteLine(ex.InnerException.Message);
                        }
                        else
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                instance.UpdateRequired = UpdateRequiredEnum.Error;
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as UpdateRequiredInstances, but each top-level package is checked on its
        /// own.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateRequiredPackages()
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                foreach (var package in _packages)
                {
                    try
                    {
                        // The Id is sent as stored, with no instance name and no server list.
                        var query = new PackageQuery()
                        {
                            Id = package.Id,
                            VersionQuery = package.VersionQuery
                        };

                        var updatesAvailable = WizardService.Instance.PackageEngine.CheckForUpdates(new List<PackageQuery>() { query });

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            package.UpdateRequired = updatesAvailable ? UpdateRequiredEnum.Updated : UpdateRequiredEnum.None;
                        });
                    }
                    catch (Exception ex)
                    {
                        if (ex.EnumerateAll().OfType<LoginRequiredException>().Any())
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                package.UpdateRequired = UpdateRequiredEnum.LoginRequired;
                            });

                            Console.WriteLine(ex.InnerException.Message);
                        }
                        else
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                package.UpdateRequired = UpdateRequiredEnum.Error;
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Installs a login-prompting credential provider on the shared servers cache, runs the
        /// instance checks and then the package checks, and restores the earlier provider in
        /// finally even if a check throws.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateRequired()
        {
            var previousCredentialProvider = WizardService.Instance.ServersCache.CredentialProvider;
            try
            {
                // The provider must return a token synchronously. It starts the login on a pool
                // thread, which builds the LoginPage on the UI thread and awaits CheckTokenAsync;
                // a false result throws LoginRequiredException, which the checks turn into
                // LoginRequired.
                WizardService.Instance.ServersCache.CredentialProvider = (string microsoftClientId, string microsoftAuthorityEndpoint, string serverName, Guid serverId) =>
                {
                    var getToken = System.Threading.Tasks.Task.Run(async () =>
                    {
                        var loginViewModel = new LoginView.LoginViewModel()
                        {
                            ServerName = serverName,
                            ServerId = serverId,
                            MicrosoftClientId = microsoftClientId,
                            MicrosoftAuthorityEndpoint = microsoftAuthorityEndpoint
                        };

                        // InvokeAsync with an async lambda gives a DispatcherOperation whose Task
                        // is a Task<Task<string>>; Unwrap makes it finish only when the login
                        // itself does.
                        return await Application.Current.Dispatcher.InvokeAsync<System.Threading.Tasks.Task<string>>(async () =>
                        {
                            var loginPage = new LoginView.LoginPage(loginViewModel);
                            if (await loginPage.CheckTokenAsync())
                            {
                                return loginPage.Token;
                            }
                            else
                            {
                                throw new LoginRequiredException(microsoftClientId, microsoftAuthorityEndpoint, serverName, serverId);
                            }
                        }).Task.Unwrap();
                    });

                    try
                    {
                        // Blocks the caller until the login completes, so the caller must not be
                        // the UI thread, where the login page runs.
                        return getToken.GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        // GetResult already rethrows the original exception rather than an
                        // AggregateException; this then rethrows that exception's inner exception
                        // when there is one.
                        throw e.InnerException ?? e;
                    }
                };
                // Awaited one after the other, so the provider stays installed until both loops
                // finish.
                await UpdateRequiredInstances();
                await UpdateRequiredPackages();
            }
            finally
            {
                // Until this runs, any other user of the shared cache gets the login-prompting
                // provider.
                WizardService.Instance.ServersCache.CredentialProvider = previousCredentialProvider;
            }
        }
    }
}

/*
 * Builds the wizard's installer view model in one of two ways: from an installer id looked up on
 * its servers, or from installer metadata held locally. The id path fetches the installer details
 * and install instructions from the priority-ordered servers. It turns each package and each
 * instruction into an install item pinned to the server that answered. The metadata path turns
 * each package group into an item. Both paths open one connection bucket per call and pass their
 * items to a shared private builder, which sets each item's version, description and Install,
 * Update, Installed or Invalid state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.Exceptions;
using MelriVik.GoCurrent.Client.Common.Installer;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Interfaces;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.GoCurrent.Common.Servers.ConnectionBucket;
using MelriVik.GoCurrent.Common.Servers.Models;
using MelriVik.Libraries.Logger;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.GoCurrent.Client.Common.Servers.ServerClientService.Contracts;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts;

namespace MelriVik.GoCurrent.Client.Wizard.InstallerView
{
	public static class GetViewModelHelper
	{
		/// <summary>
		/// Resolves an installer id to a view model and throws when the local installer and server
		/// data link no server to it. Both server requests go through the online-server executor
		/// with the same priority-ordered server list. The server id reported for the installer
		/// request is kept as onlineServer. It becomes the only server of every package query built
		/// afterwards, including queries for steps whose instructions came back from the second
		/// request.
		/// </summary>
		public static InstallerViewModel GetViewModel(Guid installerGuid)
		{
			var serverInstances = InstallerHelpers.GetServerInstancesForInstaller(installerGuid, WizardService.Instance.InstallersData.Data, WizardService.Instance.ServersData.Data).ToList();

			// An empty list means no server is known for this installer, so there would be nowhere
			// to fetch its details from.
			if (serverInstances == null || !serverInstances.Any())
			{
				throw new GoCurrentException("Server is missing for selected installer.");
			}

			ServersCache serversCache = WizardService.Instance.PackageEngine.ServersCache;
			
			// The bucket is disposed only after the shared builder has also used it for its
			// version, description and controlled-version lookups.
			using (var bucket = serversCache.NewConnectionBucket())
			{
				InstallerDetails installerDetails = serversCache.OnlineServers.Execute(
					(serverGuid, connectionBucket) =>
					{
						var installer = serversCache.GetClientRequired<IInstallersContract>(
							serverGuid,
							connectionBucket).GetInstaller(installerGuid);

						// A null reply becomes an exception, so a missing installer never yields
						// null details for the steps below.
						if (installer == null)
						{
							throw new GoCurrentException(
								$"Installer with ID \"{installerGuid}\" does not exist on server \"{serverGuid}\".");
						}

						return installer;
					}, 
					bucket, 
					serversCache.OrderServersByPriority(serverInstances.Select(s => s.Guid).ToArray()), 
					out var onlineServer);
				
				// Merges the fetched details into the locally stored installer data; the store is
				// written to disk only when the merge reports a change.
				if (InstallerHelpers.UpdateInstallerInfo(installerDetails, WizardService.Instance.InstallersData.Data))
				{
					WizardService.Instance.InstallersData.Save();
				}

				// Stays null when the installer has no instructions, in which case the item
				// builder adds only package items.
				IList<InstallInstructionServerDb> installInstructions = null;

				if (installerDetails.Instructions.Count > 0)
				{
					// Empty ids are dropped and duplicates collapsed, so instruction ids {A, A,
					// empty} send a request for just {A}.
					var installInstructionIds = installerDetails.Instructions.Where(x => x.InstallInstructionId != Guid.Empty).Select(x => x.InstallInstructionId).Distinct().ToArray();

					installInstructions = serversCache.OnlineServers.Execute((serverGuid, connectionBucket) =>
					{
						var instructions = serversCache.GetClientRequired<IInstallersContract>(
							serverGuid,
							connectionBucket).GetInstallInstructions(installInstructionIds);

						if (instructions == null)
						{
							throw new GoCurrentException(
								$"Installer with ID \"{installerGuid}\" does not exist on server \"{serverGuid}\".");
						}

						return instructions;
					}, 
					bucket, 
					serversCache.OrderServersByPriority(serverInstances.Select(s => s.Guid).ToArray()), 
					out Guid serverId);
				}

				// Package items come first, then instruction items, each group in the order the
				// installer details list them.
				return GetViewModel(installerDetails.Name,
									installerDetails.Description,
									PopulateViewModelWithInstructionsInfo(installInstructions, installerDetails, onlineServer),
									bucket);
			}
		}

		/// <summary>
		/// Makes one item per installer package, each holding a single query, and one item per
		/// instruction found in installInstructions, holding one query per step. Every query names
		/// onlineServer as its only server. Items with a single query are later resolved directly
		/// by the builder, and items with several go through PrepareInstall.
		/// </summary>
		private static List<InstallItemModel> PopulateViewModelWithInstructionsInfo(IList<InstallInstructionServerDb> installInstructions, InstallerDetails installerDetails, Guid onlineServer)
		{
			var result = new List<InstallItemModel>();

			foreach (var installerPackage in installerDetails.Packages)
			{
				var installItemModel = new InstallItemModel
				{
					Description = installerPackage.Description,
					PackageQueries = new List<PackageQuery> { new PackageQuery
					{
						Id = installerPackage.PackageId,
						VersionQuery = installerPackage.VersionQuery,
						InstanceNameSuggestion = installerPackage.InstanceNameSuggestion,
						UpdateStrategy = installerPackage.UpdateStrategy,
						Servers = new []
						{
							onlineServer
						}
					}
					}
				};

				result.Add(installItemModel);
			}

			foreach (var instruction in installerDetails.Instructions)
			{
				// An instruction the server did not return, such as one with an empty id, and
				// every instruction when installInstructions is null, is skipped.
				var installInstructionDb = installInstructions?.FirstOrDefault(x => x.InstallInstructionId == instruction.InstallInstructionId);
				if (installInstructionDb != null)
				{
					// Step queries always use UpdateStrategy.Always. Step arguments are keyed by
					// the step's package id, so two steps with arguments for the same package id
					// make Add throw on the duplicate key.
					var packageQueries = new List<PackageQuery>();
					var arguments = new Dictionary<string, Dictionary<string, string>>();
					foreach (var step in installInstructionDb.Steps)
					{
						packageQueries.Add(new PackageQuery
						{
							Id = step?.PackageId,
							VersionQuery = step.VersionQuery,
							InstanceName = step.InstanceName,
							UpdateStrategy = UpdateStrategy.Always,
							Servers = new[]
							{
								onlineServer
							}
						});
						// Only steps with at least one argument add an entry, so the dictionary
						// can stay empty.
						if (step.Arguments != null && step.Arguments.Any())
						{
							arguments.Add(step.PackageId, step.Arguments.ToDictionary(x => x.Key, y => y.Value));
						}
					}

					// Name and description come from the server record whose id matches this
					// instruction, the same record found above.
					result.Add(new InstallItemModel
					{
						Name = installInstructions.First(x => x.InstallInstructionId == instruction.InstallInstructionId).Name,
						Description = installInstructions.First(x => x.InstallInstructionId == instruction.InstallInstructionId).Description,
						PackageQueries = packageQueries,
						Arguments = arguments,
						OptionalDependencies = new List<PackageQuery>()
					});
				}
			}
			return result;
		}

		/// <summary>
		/// Builds the view model from locally held installer metadata, one item per package group.
		/// Non-optional packages become the item's queries, and optional ones become
		/// OptionalDependencies parsed from their version query text. instanceName and
		/// updateInstanceMode apply to every item and query. The bucket covers only the shared
		/// builder's lookups.
		/// </summary>
		public static InstallerViewModel GetViewModel(InstallerMetadata installerMetadata, string instanceName = null, UpdateInstanceMode updateInstanceMode = UpdateInstanceMode.AlwaysCreateNewInstances)
		{
			using (var bucket = WizardService.Instance.PackageEngine.ServersCache.NewConnectionBucket())
			{
				return GetViewModel(installerMetadata.Name,
				                    installerMetadata.Description,
				                    installerMetadata.PackageGroups.Select(g => new InstallItemModel
				                                                                {
					                                                                Arguments           = g.Arguments,
					                                                                Description         = g.Description,
					                                                                Name                = g.Name,
					                                                                UpdateInstanceMode = updateInstanceMode,
					                                                                PackageQueries =
						                                                                g.Packages.Where(p => !p.Optional)
						                                                                 .Select(p =>
						                                                                         {
							                                                                         // A package without a path, where a blank path also
							                                                                         // counts as none, is queried on the metadata's
							                                                                         // servers with the group's name suggestion and
							                                                                         // strategy. A package with a path is first added to
							                                                                         // the file package source and then queried from that
							                                                                         // source's fixed id.
							                                                                         if (string.IsNullOrWhiteSpace(p.Path))
								                                                                         return new PackageQuery
								                                                                                {
									                                                                                Id                  = p.Id,
									                                                                                VersionQuery        = p.VersionQuery,
									                                                                                InstanceNameSuggestion          = g.InstanceNameSuggestion,
									                                                                                UpdateStrategy      = g.UpdateStrategy,
									                                                                                Servers             = installerMetadata.Servers.Select(s => s.Guid).ToArray(),
									                                                                                InstanceName        = instanceName
								                                                                                };
						                                                                         else
							                                                                         return WizardService.Instance.FilePackageSource.Add(p.Path)
							                                                                                             .ToPackageQuery(instanceName, g.UpdateStrategy, ClientConstants.FilePackageSourceGuid);
						                                                                         }).ToList(),
					                                                                OptionalDependencies = g.Packages.Where(p => p.Optional)
					                                                                                        .Select(p => new PackageQuery(p.Id, VersionQuery.Parse(p.VersionQuery), instanceName))
					                                                                                        .ToList()
				                                                                }).ToList(),
				                    bucket);
			}
		}
		
		/// <summary>
		/// Wraps the items in a view model, with a blank name shown as "Untitled", and then fills
		/// each item's state in place. The observable collection holds the same item objects as the
		/// list, so the changes made below show up in the returned model. cachedPackageVersion
		/// lives for this call only and shares controlled-version answers between items with the
		/// same package id.
		/// </summary>
		private static InstallerViewModel GetViewModel(string name, string description, List<InstallItemModel> installItemModels, ConnectionBucket connectionBucket)
		{
			var result = new InstallerViewModel
			{
				SetupBundle = new InstallerModel
				{
					Name = string.IsNullOrWhiteSpace(name) ? "Untitled" : name,
					Description = description
				},
				Packages = new System.Collections.ObjectModel.ObservableCollection<InstallItemModel>(installItemModels)
			};

			ServersCache serversCache = WizardService.Instance.PackageEngine.ServersCache;
			var cachedPackageVersion = new Dictionary<string, string>();
			foreach (var installItemModel in installItemModels)
			{
				// A single-query item is resolved here against servers and the registry. Any other
				// count, zero included, goes to PrepareInstall in the else branch.
				if (installItemModel.PackageQueries.Count == 1)
				{
					var package = installItemModel.PackageQueries.First();

					var versionQuery = package.VersionQuery;
					// The controlled query replaces the item's own only when it is non-blank, and
					// GetControlledVersion returns one only when the item's query is empty.
					var controlledVersionQuery = GetControlledVersion(package, serversCache, connectionBucket, cachedPackageVersion);

					if (!string.IsNullOrWhiteSpace(controlledVersionQuery))
					{
						versionQuery = controlledVersionQuery;
					}

					var selectedVersion = SelectVersionHelper(
						new SourceListAdapterWithUpdating(serversCache, connectionBucket),
						package.Id,
						versionQuery,
						package.Servers);
					// A null selection means no version fits the query; the item is marked
					// Invalid, and the loop moves on to the next item.
					if (selectedVersion == null)
					{
						installItemModel.Name         = package.Id;
						installItemModel.Description  = $"Could not determine a version for the package \"{package.Id}\" for version query: \"{versionQuery}\". Either there are no versions for the specified version range or only pre-releases..";
						installItemModel.Text         = "Invalid";
						installItemModel.IsInvalid    = true;
					}
					else
					{
						var installed        = false;
						var installedFromReg = false;

						// Instance packages skip the registry check and always read Install. For
						// others, a registered version at or above the selected one gives
						// Installed, e.g. registered 2.1.0 against selected 2.0.0. A lower one,
						// such as 1.9.0, gives Update, and no registered package gives Install.
						if (!selectedVersion.Instance)
						{
							var installedPackage = WizardService.Instance.PackageRegistry.GetInstalled(selectedVersion.Id);

							if (installedPackage != null)
							{
								installed        = installedPackage.Package.GetVersion() >= selectedVersion.GetVersion();
								installedFromReg = true;
							}
						}

						var itemDescription = installItemModel.Description;
						// The item's own description wins. A server lookup happens only when that
						// is empty and the query names at least one server.
						if (string.IsNullOrEmpty(itemDescription) && 
						    package.Servers.Length > 0)
						{
							itemDescription = GetPackageDescription(serversCache,
							                                    connectionBucket,
							                                    package.Id,
							                                    selectedVersion.Version,
							                                    package.Servers);
						}

						if (installItemModel.OptionalDependencies == null)
						{
							installItemModel.OptionalDependencies = new List<PackageQuery>();
						}
						installItemModel.Description = itemDescription;
						if (string.IsNullOrWhiteSpace(installItemModel.Name))
						{
							installItemModel.Name = selectedVersion.Name;
						}
						// Optional dependencies of the selected version are given the first
						// non-empty instance name found among the item's queries, or null if none
						// has one.
						var instanceName = installItemModel.PackageQueries.FirstOrDefault(p => !string.IsNullOrEmpty(p.InstanceName))?.InstanceName;
						installItemModel.OptionalDependencies.AddRange(selectedVersion.Dependencies.Where(d => d.Optional)
						                                                .Select(d => new PackageQuery(d.PackageId, d.GetVersionQuery(), instanceName)));
						// PostName holds the selected version text reparsed and reformatted
						// through SemanticVersion.
						installItemModel.PostName = SemanticVersion.Parse(selectedVersion.Version).ToString(true, false);
						installItemModel.NoGo                 = installed;
						installItemModel.Go                   = !installed;
						installItemModel.IsUpdate             = installedFromReg;
						installItemModel.Text                 = installed ? "Installed" : (installedFromReg ? "Update" : "Install");
					}
				}
				else
				{
					// Any failure while preparing the command is logged and put into the item's
					// description, marking only that item Invalid instead of failing the whole
					// view.
					try
					{
						var command = WizardService.Instance.PackageEngine.PrepareInstall(installItemModel.PackageQueries, installItemModel.Arguments, installItemModel.UpdateInstanceMode, true);

						// When no package needs an action, the item reads Installed. Otherwise it
						// reads Update when the base command type is Update, and Install in every
						// other case.
						installItemModel.NoGo                 = command.Cache.PackageWithAction.Count == 0;
						installItemModel.Go                   = !installItemModel.NoGo;
						installItemModel.IsUpdate             = command.GetBaseCommandType() == CommandType.Update;
						installItemModel.Text                 = installItemModel.NoGo ? "Installed" : (installItemModel.IsUpdate ? "Update" : "Install");
					}
					catch (Exception e)
					{
						Log.Instance.Error(e);

						installItemModel.IsInvalid          = true;
						installItemModel.Description		  = e.Message;
						installItemModel.NoGo               = true;
						installItemModel.Go                 = false;
						installItemModel.Text               = "Invalid";
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Picks a version of one package from a single parsed version query, weighing the given
		/// servers against the local package registry. The resolver's four extra outputs are
		/// discarded. Callers in this class treat a null result as no matching version.
		/// </summary>
		public static IPackageVersion SelectVersionHelper(IPackageAdapter<IPackageVersion> packageAdapter, string packageId,
														  string versionQuery, Guid[] servers)
		{
			return DependencyResolver.SelectVersion(
															packageAdapter,
															new PackageRegistryAdapter(WizardService.Instance.PackageRegistry),
															servers,
															packageId,
															new List<VersionQuery>
															{
																VersionQuery.Parse(versionQuery)
															},
															"qoweuirasdlhfjaviyuwerhj",
															out var _,
															out var _,
															out var _,
															out var _);
		}

		/// <summary>
		/// Fetches one package version's details through the online-server executor over the given
		/// servers and returns their description. A RestNotFoundException becomes an empty string,
		/// while any other failure reaches the caller.
		/// </summary>
		public static string GetPackageDescription(ServersCache serversCache, ConnectionBucket connectionBucket, string packageId, string version, Guid[] servers)
		{
			try
			{
				var details =
					serversCache.OnlineServers.Execute((server, bucket) =>
													   serversCache.GetClient<IPackagesContract>(server,
															bucket).GetPackageVersion(packageId, version)
																				   .Result,
														connectionBucket,
														servers,
														out Guid _);

				return details.Description;
			}
			catch (RestNotFoundException)
			{
				return "";
			}
		}

		/// <summary>
		/// Asks the servers for a controlled version query for this client only when the package
		/// query's own version query is empty; otherwise it returns null. Each answer, including a
		/// null one, is cached per package id. A second item with the same id therefore reads the
		/// cache, gets the same answer and makes no new request during the call.
		/// </summary>
		private static string GetControlledVersion(PackageQuery package, ServersCache serversCache, ConnectionBucket connectionBucket, Dictionary<string, string> cachedValues)
		{
			if (package.GetVersionQuery().IsEmpty())
			{
				if (cachedValues.TryGetValue(package.Id, out string cachedValue))
				{
					return cachedValue;
				}

				// Servers are tried in the order GetPrioritizedServers gives for the query's own
				// server list.
				var versionQuery = serversCache.OnlineServers.Execute((server, bucket) =>
							serversCache.GetClient<IPackageSourceContract>(server,
									connectionBucket).GetControlVersionQuery(package.Id, WizardService.Instance.ClientGuid),
								connectionBucket,
								serversCache.GetPrioritizedServers(package.Servers),
								out Guid _);
				
				if (versionQuery != null)
				{
					cachedValues[package.Id] = versionQuery;
					return cachedValues[package.Id];
				}

				cachedValues[package.Id] = null;
			}

			return null;
		}
	}
}

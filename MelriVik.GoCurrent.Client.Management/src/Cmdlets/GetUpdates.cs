/*
 * Collects package requests from the pipeline and reports, as PowerShell objects, which packages
 * would be installed, updated or removed to satisfy them. BeginProcessing authenticates the
 * requested servers and registers a file-backed package source with the servers cache. Each
 * ProcessRecord call then turns one input into one PackageQuery in _requestedPackages; the input
 * is a hashtable, a manifest file path, or an id with a version query. EndProcessing passes the
 * whole list to a single PrepareInstall call, keeps only install, update and remove actions, and
 * writes each as a flat object built by ConvertPackageContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.PackageSources;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Client.Management.Helpers;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;
using UpdateInstanceMode = MelriVik.GoCurrent.Client.Management.Models.UpdateInstanceMode;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets {
	[Cmdlet(VerbsCommon.Get, "Updates")]
	public class GetUpdates : BaseCmdlet {
		private const string ParamSetDefault = "Default";
		private const string ParamSetHashtable = "Hashtable";
		private const string ParamSetFile = "File";

		/// <summary>
		/// Grows by exactly one query per ProcessRecord call. It is consumed only after all input
		/// has been read, so the resolution sees every requested package together.
		/// </summary>
		private readonly List<PackageQuery> _requestedPackages = new List<PackageQuery>();
		/// <summary>
		/// Servers returned by the authentication in BeginProcessing. Their Guids restrict the
		/// queries built from hashtables and ids; the null-conditional selects below leave Servers
		/// null if this list is null.
		/// </summary>
		private List<Server> _servers = new List<Server>();
		private FilePackageSource _filePackageSource;

		[Alias("Package", "Id")]
		[Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true,
			ParameterSetName = ParamSetDefault)]
		public string PackageId { get; set; }

		[Parameter(Position = 2, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetDefault)]
		[Alias("Version")]
		public VersionQuery VersionQuery { get; set; } = VersionQuery.EmptyAggressive;

		[Parameter]
		[Alias("Servers")]
		public Server[] Server { get; set; }

		[Parameter(ValueFromPipeline = true, Mandatory = true, ParameterSetName = ParamSetHashtable)]
		public Hashtable InputHashtable { get; set; }

		[Parameter(ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, ParameterSetName = ParamSetFile,
			Mandatory = true)]
		public string Path { get; set; }

		[Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true)]
		public string InstanceName { get; set; }

		[Parameter]
		public UpdateInstanceMode UpdateInstanceMode { get; set; }

		protected override void BeginProcessing()
		{
			base.BeginProcessing();

			try {
				// If server authentication fails, the cmdlet ends here with that error, before any
				// record is read.
				_servers = ProcessServersWithAuthentication(Server, false);
			} catch (Exception exc) {
				Log.Instance.Error(exc, nameof(GetUpdates));
				ThrowTerminatingError(ExceptionHelpers.ConvertToErrorRecord(exc));
			}

			// Must exist before ProcessRecord, whose Path branch adds manifests to it. Registering
			// it with the servers cache lets the later resolution find packages loaded from local
			// files.
			_filePackageSource = new FilePackageSource(PackageRegistry, ClientSettings.Data.FileStorageDirectory);
			ServersCache.SetFilePackageSource(_filePackageSource);
		}

		protected override void ProcessRecord()
		{
			base.ProcessRecord();

			if (InputHashtable != null) {
				_requestedPackages.Add(HashtableToQueryClient.ConvertToPackageQuery(InputHashtable, InstanceName, null, true,
					_servers?.Select(s => s.Guid).ToArray(), _filePackageSource));
			} else if (Path != null) {
				// Loads the manifest at Path into the file source, then queries it with
				// ForceUpdate, pinned to the file source Guid rather than to the -Server list.
				Manifest manifest = _filePackageSource.Add(Path);

				_requestedPackages.Add(manifest.ToPackageQuery(InstanceName, UpdateStrategy.ForceUpdate, ClientConstants.FilePackageSourceGuid));
			} else {
				_requestedPackages.Add(new PackageQuery(PackageId, VersionQuery, InstanceName) {
					Servers = _servers?.Select(s => s.Guid).ToArray()
				});
			}
		}

		protected override void EndProcessing()
		{
			base.EndProcessing();

			try {
				Process();
			} catch (Exception exc) {
				// Failures during resolution are written as an error record and the cmdlet is
				// stopped. Objects already written before the failure stay in the output.
				ExceptionHelpers.WriteAsErrorRecord(exc, this, nameof(GetUpdates));
				StopProcessing();
			}
		}

		private void Process()
		{
			using (PackageEngine packageEngine = GetPackageEngine()) {
				// Converts by member name, case-sensitively. A name with no match in the common
				// enum makes TryParse fail, and the bare ArgumentException is handled by the catch
				// in EndProcessing.
				if (!Enum.TryParse(UpdateInstanceMode.ToString(), false, out MelriVik.GoCurrent.Common.Enums.UpdateInstanceMode mode))
					throw new ArgumentException();

				// Entries in the prepared cache with any other command type produce no output.
				foreach (PSObject packagePsObj in
					packageEngine.PrepareInstall(_requestedPackages, null, mode, true).Cache.PackageWithAction.Where(c => c.Cache.CommandType == CommandType.Install ||
					                                                                                                c.Cache.CommandType == CommandType.Update ||
					                                                                                                c.Cache.CommandType == CommandType.Remove)
						.Select(ConvertPackageContext)) {
					WriteObject(packagePsObj);
				}
			}
		}

		public static PSObject ConvertPackageContext(PackageContext context)
		{
			var psObj = new PSObject();
			psObj.Members.Add(new PSNoteProperty(nameof(context.Package.Id), context.Package.Id));

			// For a removal, the package's own version is the one going away, so it becomes
			// PreviousVersion and Version is null. For example, removing 2.1.0 yields
			// PreviousVersion 2.1.0 and Version null.
			if (context.Cache.CommandType == CommandType.Remove) {
				psObj.Members.Add(new PSNoteProperty("PreviousVersion", context.Package.Version));
				psObj.Members.Add(new PSNoteProperty("Version", null));
			} else {
				psObj.Members.Add(new PSNoteProperty("PreviousVersion", context.Cache.PreviousVersion));
				psObj.Members.Add(new PSNoteProperty(nameof(context.Package.Version), context.Package.Version));
			}

			psObj.Members.Add(new PSNoteProperty(nameof(context.Package.InstanceName), context.Package.InstanceName));
			psObj.Members.Add(new PSNoteProperty(nameof(context.Package.Selected), context.Package.Selected));
			psObj.Members.Add(new PSNoteProperty("Command", context.Cache.CommandType));
			psObj.Members.Add(new PSNoteProperty(nameof(context.Package.SubstituteFor), context.Package.SubstituteFor));

			return psObj;
		}
	}
}

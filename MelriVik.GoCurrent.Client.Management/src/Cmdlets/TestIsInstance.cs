/*
 * Reports whether a piped package id names an instance package on the given servers. It writes
 * true once, at the first hit, and EndProcessing writes false if none was found.
 */
using System;
using System.Linq;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Management.Models;
using MelriVik.UpdateService.Common.Cmdlets.Helpers;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets {
	[Cmdlet(VerbsDiagnostic.Test, "IsInstance")]
	public class TestIsInstance : BaseCmdlet {
		[Alias("Id")]
		[Parameter(Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		public string PackageId { get; set; }

		[Parameter(Position = 2)]
		[Alias("Servers")]
		public Server[] Server { get; set; }

		private bool _foundInstance;

		protected override void ProcessRecord()
		{
			base.ProcessRecord();

			// After a hit, remaining pipeline input is skipped so that true is written only once.
			if (_foundInstance)
				return;

			var servers = ProcessServersWithAuthentication(Server, false);
			var list = ServersCache.GetSourceListForPackage(PackageId, servers.Select(s => s.Guid), false, null);

			if (list == null)
				WriteWarning($"Package \"{PackageId}\" not found on any known servers.");

			// Packages are keyed by lower-cased id, and the last entry in that package's list is
			// the one checked.
			if (list == null || !list.Packages.ContainsKey(PackageId.ToLower()) || list.Packages[PackageId.ToLower()].Count == 0)
				return;

			var package = list.Packages[PackageId.ToLower()].Last();

			if (package.Instance) {
				_foundInstance = true;
				WriteObject(package.Instance);
			}
		}

		protected override void EndProcessing()
		{
			base.EndProcessing();

			if (!_foundInstance)
				WriteObject(false);
		}
	}
}

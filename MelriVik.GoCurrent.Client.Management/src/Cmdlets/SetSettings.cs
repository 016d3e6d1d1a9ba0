/*
 * Updates the instances install directory in client settings. It validates the new path first and
 * saves only when a value was given, all within BeginProcessing.
 */
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets {
	[Cmdlet(VerbsCommon.Set, "Settings")]
	public class SetSettings : BaseCmdlet {
		[Alias("Package", "PackageVersion", "PackageId")]
		[Parameter(ValueFromPipelineByPropertyName = true)]
		public string InstancesInstallDir { get; set; }

		protected override void BeginProcessing()
		{
			base.BeginProcessing();

			if (InstancesInstallDir != null) {
				// A non-empty validation message aborts with a GoCurrentException before any
				// setting is modified, so an invalid path is never saved.
				string error = ValidateHelpers.ValidateInstancesDirectory(InstancesInstallDir);

				if (!string.IsNullOrEmpty(error))
					throw new GoCurrentException("InstancesInstallDir not valid: " + error);
			}

			var serialize = false;

			if (InstancesInstallDir != null) {
				ClientSettings.Data.InstancesInstallDir = InstancesInstallDir;
				serialize = true;
			}

			if (serialize)
				ClientSettings.Save();
		}
	}
}

/*
 * Removes the registered test script and its arguments from client settings, saves the settings,
 * and restarts LSGoCurrentClientService if that service is installed. When no script is
 * registered, nothing happens.
 */
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets {
	[Cmdlet(VerbsLifecycle.Unregister, "TestScript")]
	public class UnregisterTestScript : BaseCmdlet {
		protected override void ProcessRecord()
		{
			base.ProcessRecord();

			var settings = ClientSettings.Data;
			if (string.IsNullOrEmpty(settings.TestScript))
				return;

			settings.TestScript = null;
			settings.TestScriptArguments = null;
			ClientSettings.Save();

			if (ServiceUtils.ServiceExists("LSGoCurrentClientService"))
				MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.RestartService("LSGoCurrentClientService");
		}
	}
}

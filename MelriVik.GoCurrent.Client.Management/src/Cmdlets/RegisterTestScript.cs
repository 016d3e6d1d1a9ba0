/*
 * Saves the test script path, its arguments and two parameter names into client settings. It saves
 * and restarts the client service only when at least one of the four values differs from what is
 * stored. A missing script file produces a warning but is still registered.
 */
using System.IO;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common.UserManagement.Libraries;
using MelriVik.GoCurrent.Common.Utils;
using MelriVik.Libraries.Logger;
using MelriVik.UpdateService.Common.Cmdlets;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    /// <summary>
    /// Set the script from where to gather test results
    /// </summary>
    [Cmdlet("Register", "TestScript")]
    public class RegisterTestScript : BaseCmdlet
    {
        [Parameter(Position = 1)]
        [Alias("ScriptPath")]
        public string Path { get; set; }

        [Parameter(Position = 2)]
        public string Arguments { get; set; }

        [Parameter(Position = 3)]
        public string SuccessParameterName { get; set; }

        [Parameter(Position = 4)]
        public string ResultFileParameterName { get; set; }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();

            if (!File.Exists(Path))
            {
                WriteWarning($"The file provided does not exists: {Path}.");
            }

            var data = ClientSettings.Data;

            // If all four values already match, nothing is saved and the service is not restarted.
            if (data.TestScript == Path && 
                data.TestScriptArguments == Arguments && 
                data.TestScriptOutputParameterName == SuccessParameterName &&
                data.TestScriptResultFileParameterName == ResultFileParameterName)
            {
                return;
            }

            data.TestScript = Path;
            data.TestScriptArguments = Arguments;
            data.TestScriptOutputParameterName = SuccessParameterName;
            data.TestScriptResultFileParameterName = ResultFileParameterName;

            ClientSettings.Save();

            // The service is restarted only if it is installed. The saved settings are kept either
            // way.
            if (!ServiceUtils.ServiceExists("LSGoCurrentClientService"))
            {
                return;
            }
                
            Log.Instance.Info("Restarting client service due to config changes.");
            WinUserManagement.RestartService("LSGoCurrentClientService");
        }
    }
}

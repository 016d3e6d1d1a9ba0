/*
 * Chooses the Windows account the client service runs as and stores it in client settings.
 * ProcessRecord requires an administrator caller and exactly one of -Credential or
 * -UseDefaultUser. It then updates ServiceUser (plus the encrypted password for a custom user) and
 * saves the settings. Only when the LSGoCurrentClientService service is installed does it resolve
 * the final user and apply it to that service. Problems with a custom account produce warnings
 * rather than errors, so the account is stored even when it cannot be verified.
 */
using System;
using System.Management.Automation;
using MelriVik.GoCurrent.Client.Common;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.UserManagement.Libraries;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Management.Cmdlets
{
    [Cmdlet(VerbsCommon.Set, "ClientServiceUser",
        DefaultParameterSetName = ParamSetCustomUser)]
    public class SetClientServiceUser : BaseCmdlet
    {
        private const string ParamSetDefaultUser = "Default User";
        private const string ParamSetCustomUser = "Custom User";

        [Parameter(Mandatory = true, ParameterSetName = ParamSetCustomUser)]
        public PSCredential Credential { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = ParamSetDefaultUser)]
        public SwitchParameter UseDefaultUser { get; set; }

        [Parameter(Mandatory = false, ParameterSetName = ParamSetDefaultUser)]
        public SwitchParameter CreateDefaultUser { get; set; }

        /// <summary>
        /// Virtual so that a derived class can replace the administrator check.
        /// </summary>
        protected virtual bool IsCurrentUserAdministrator()
        {
            return WinUserManagement.IsCurrentUserAdministrator();
        }

        protected override void ProcessRecord()
        {

            // Both checks run before base.ProcessRecord, so a non-administrator caller or a bad
            // parameter combination throws before any settings are read.
            if (!IsCurrentUserAdministrator())
            {
                throw new UnauthorizedAccessException("Must run as administrator.");
            }

            if ((Credential != null && UseDefaultUser.IsPresent) || (Credential == null && !UseDefaultUser.IsPresent)) // xor
            {
                throw new ArgumentException("Provide values for -Credential parameter or use the -UseDefaultUser switch.");
            }

            base.ProcessRecord();

            var settings = ClientSettings.Data;

            if (UseDefaultUser)
            {
                // Only the user name is cleared; any stored ServiceUserPassword is left in the
                // settings.
                settings.ServiceUser = string.Empty;

                if (CreateDefaultUser)
                {
                    ServiceUserLogic.CreateDefaultServiceUserIfNecessary();
                }
            }
            else
            {
                SetSpecifiedUser(settings);
            }
            // Settings are saved before the service check, so the choice persists even when the
            // service is not installed.
            ClientSettings.Save();

            //Test directly when client is installed as service
            if (!ServiceUtils.ServiceExists("LSGoCurrentClientService"))
            {
                return;
            }

            //Resolve final service user.
            var user = ServiceUserLogic.ResolveServiceUser(settings.ServiceUser, settings.ServiceUserPassword, out var pwd, ClientData);

            ServiceUserLogic.SetUserToRunService("LSGoCurrentClientService", user, pwd);
        }

        private void SetSpecifiedUser(ClientSettings settings)
        {
            // A blank user name or a blank password throws below before anything is assigned,
            // leaving the settings unchanged.
            var password = Credential.GetNetworkCredential().Password;

            //Credentials validation
            if (string.IsNullOrWhiteSpace(Credential.UserName))
            {
                throw new ArgumentException("User must be specified if default user is not selected", nameof(Credential));
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be empty", nameof(Credential));
            }

            // The checks form one else-if chain, so at most the first failing check is reported. A
            // missing user skips the password check, and a wrong password skips the admin check.
            if (!WinUserManagement.UserExists(Credential.UserName))
            {
                //Warnings instead of exceptions since we can try anyway
                WriteWarning($"User {Credential.UserName} does not exists.");
            }

            else if (!WinUserManagement.ValidateCredentials(Credential.UserName, password))
            {
                WriteWarning($"Provided password for {Credential.UserName} is incorrect.");
            }
            else if (!WinUserManagement.UserIsAdmin(Credential.UserName))
            {
                WriteWarning($"User {Credential.UserName} is not an admin.");
            }

            settings.ServiceUser = Credential.UserName;
            // Settings hold the password only in encrypted form.
            settings.ServiceUserPassword = EncryptDecrypt.Encrypt(password, "Unique Key for current machine");
        }

    }
}

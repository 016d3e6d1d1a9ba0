/*
 * Decides which Windows account runs the client service and prepares it. When settings name a
 * user, its stored password is decrypted. Otherwise a local account named GoCurrentUser is created
 * and added to the built-in Administrators group. If that account already exists, it is given a
 * fresh random password, since the old one is not kept.
 */
using System.DirectoryServices.AccountManagement;
using MelriVik.GoCurrent.Client.Common.AppData;
using MelriVik.GoCurrent.Client.Common.UserManagement;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common
{
    public class ServiceUserLogic
    {
        private static void CreateDefaultUser(out string password)
        {
            // GeneratePassword(11, 1) gives 11 characters with at least one non-alphanumeric. The
            // appended "1Ab" adds a digit, an uppercase and a lowercase letter, for 14 characters
            // in all.
            password = System.Web.Security.Membership.GeneratePassword(11, 1) + "1Ab";
            CreateNewServiceUser("GoCurrentUser", password);
        }

        private static void ResetPassword(out string password)
        {
            password = System.Web.Security.Membership.GeneratePassword(11, 1) + "1Ab";

            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.SetLocalUserPassword("GoCurrentUser", password);
        }

        /// <summary>
        /// Grants the log-on-as-a-service right first, then sets the service's logon account and
        /// password, then starts the service.
        /// </summary>
        public static void SetUserToRunService(string serviceName, string serviceUser, string password)
        {
            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.GrantWinUserLogOnAsAServiceRights(serviceUser);
            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.LogServiceOnAsUser(serviceName, serviceUser, password);
            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.StartService(serviceName);
        }

        private static void CreateNewServiceUser(string username, string password)
        {
            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.NewLocalServiceUser(username, password);
            // The Administrators group is passed by its well-known SID string rather than by name.
            var sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
            MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.AddLocalUserToGroup(username, sid.Value);
        }

        public static string CreateDefaultServiceUserIfNecessary()
        {
            if (!MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.UserExists("GoCurrentUser", ContextType.Machine))
            {
                Log.Instance.Info("Creating default service user.");
                // The generated password is discarded; ResolveServiceUser later assigns a new one
                // when the account already exists.
                CreateDefaultUser(out _);
            }
            return "GoCurrentUser";
        }

        public static string GetServiceUsername(string serviceUsername)
        {
            if (!string.IsNullOrWhiteSpace(serviceUsername))
            {
                return serviceUsername;
            }
            if (!MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.UserExists("GoCurrentUser", ContextType.Machine))
            {
                // Empty means that neither a configured user nor the default account is available.
                return string.Empty;
            }
            return "GoCurrentUser";
        }

        public static string ResolveServiceUser(string serviceUserInSettings, string encryptedPassword, out string password, JsonData<ClientData> clientData)
        {
            if (!string.IsNullOrWhiteSpace(serviceUserInSettings))
            {
                password = MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.EncryptDecrypt.Decrypt(encryptedPassword, "ENCRYPTION_KEY_PLACEHOLDER");
                return serviceUserInSettings;
            }

            if (!MelriVik.GoCurrent.Client.Common.UserManagement.Libraries.WinUserManagement.UserExists("GoCurrentUser", ContextType.Machine))
            {
                CreateDefaultUser(out password);
                // Creation is recorded in the client data and saved at once; the reset path below
                // leaves the data unchanged.
                clientData.Data.DefaultServiceUserCreated = true;
                clientData.Save();
            }
            else
            {
                ResetPassword(out password);
            }
            return "GoCurrentUser";
        }
    }
}

/*
 * Creates and checks Windows accounts through the AccountManagement API, sets a service's logon
 * account through WMI, and starts or restarts services through ServiceController. The account
 * methods look users up by name in the local machine context, groups by SID. Failures in account
 * creation, group membership and granting rights are rethrown as WinUserManagementException
 * carrying the inner message. The password setter and the service methods do not wrap their other
 * errors. StripMachineName brings ".\name" and "MACHINE\name" down to a bare name, so that
 * ValidateCredentials and UserIsAdmin can tell local accounts from domain accounts.
 */
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.GoCurrent.Common.UserManagement;

namespace MelriVik.GoCurrent.Client.Common.UserManagement.Libraries;

/// <summary>
/// Windows local accounts and services: creates the service account, grants it the right to log
/// on as a service and runs a service under it.
/// </summary>
public static class WinUserManagement
{
	/// <summary>
	/// Upper bound for each WaitForStatus call; once it passes, ServiceController throws a
	/// System.ServiceProcess.TimeoutException and the service is left in whatever state it reached.
	/// </summary>
	private static readonly TimeSpan ServiceTimeout = TimeSpan.FromMinutes(1);

	public static bool UserExists(string userName, ContextType contextType = ContextType.Machine)
	{
		// FindByIdentity returns null for an unknown name, which is what gives false here.
		using (var context = new PrincipalContext(contextType))
		using (var user = UserPrincipal.FindByIdentity(context, userName))
		{
			return user != null;
		}
	}

	/// <summary>
	/// A local account whose password never expires and cannot be changed by the user.
	/// </summary>
	public static void NewLocalServiceUser(string userName, string password)
	{
		try
		{
			using (var context = new PrincipalContext(ContextType.Machine))
			using (var user = new UserPrincipal(context))
			{
				user.Name = userName;
				user.SamAccountName = userName;
				user.Description = "Runs the update service.";
				user.PasswordNeverExpires = true;
				user.UserCannotChangePassword = true;
				user.Enabled = true;
				user.SetPassword(password);
				user.Save();
			}
		}
		catch (Exception e)
		{
			throw new WinUserManagementException($"Could not create local user \"{userName}\": {e.Message}", e);
		}
	}

	public static void AddLocalUserToGroup(string userName, string groupSid)
	{
		try
		{
			using (var context = new PrincipalContext(ContextType.Machine))
			using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, groupSid))
			using (var user = UserPrincipal.FindByIdentity(context, userName))
			{
				if (group == null)
					throw new WinUserManagementException($"Group with SID {groupSid} does not exist.");
				if (user == null)
					throw new WinUserManagementException($"User \"{userName}\" does not exist.");

				// Membership is checked first so that an account already in the group leads to no
				// change and no Save.
				if (!group.Members.Contains(user))
				{
					group.Members.Add(user);
					group.Save();
				}
			}
		}
		catch (WinUserManagementException)
		{
			// Exceptions raised above for a missing group or user pass through as they are,
			// without a second "Could not add" wrapper.
			throw;
		}
		catch (Exception e)
		{
			throw new WinUserManagementException($"Could not add \"{userName}\" to group {groupSid}: {e.Message}", e);
		}
	}

	public static void SetLocalUserPassword(string userName, string password)
	{
		using (var context = new PrincipalContext(ContextType.Machine))
		using (var user = UserPrincipal.FindByIdentity(context, userName))
		{
			if (user == null)
				throw new WinUserManagementException($"User \"{userName}\" does not exist.");

			user.SetPassword(password);
			user.Save();
		}
	}

	public static void GrantWinUserLogOnAsAServiceRights(string userName)
	{
		try
		{
			new LsaWrapper().SetRight(userName, "SeServiceLogonRight");
		}
		catch (Exception e)
		{
			throw new WinUserManagementException($"Could not grant \"{userName}\" the right to log on as a service: {e.Message}", e);
		}
	}

	/// <summary>
	/// Sets the account the service logs on with (Win32_Service.Change). A name without domain is
	/// taken as a local account.
	/// </summary>
	public static void LogServiceOnAsUser(string serviceName, string userName, string password)
	{
		// "svc" becomes ".\svc", the local machine form; "DOMAIN\svc" and "svc@domain" stay as
		// given.
		var startName = userName.Contains("\\") || userName.Contains("@") ? userName : ".\\" + userName;

		// A single quote in the name is escaped so the WMI object path stays well formed, e.g.
		// O'Svc becomes O\'Svc.
		using (var service = new ManagementObject(new ManagementPath($"Win32_Service.Name='{serviceName.Replace("'", "\\'")}'")))
		using (var parameters = service.GetMethodParameters("Change"))
		{
			parameters["StartName"] = startName;
			parameters["StartPassword"] = password;

			using (var result = service.InvokeMethod("Change", parameters, null))
			{
				// Change reports success as 0; any other code is put into the message and the
				// exception without being interpreted.
				var returnValue = Convert.ToInt64(result["ReturnValue"]);
				if (returnValue != 0)
					throw new WinUserManagementException($"Could not set service \"{serviceName}\" to log on as \"{startName}\" (error {returnValue}).", returnValue);
			}
		}
	}

	public static void StartService(string serviceName)
	{
		using (var service = new ServiceController(serviceName))
		{
			if (service.Status != ServiceControllerStatus.Running)
			{
				// When a start is already under way it is only waited for, not issued a second
				// time.
				if (service.Status != ServiceControllerStatus.StartPending)
					service.Start();
				service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
			}
		}
	}

	public static void RestartService(string serviceName)
	{
		using (var service = new ServiceController(serviceName))
		{
			// A running or paused service is stopped and waited on first; one already stopped goes
			// straight to Start.
			if (service.Status != ServiceControllerStatus.Stopped)
			{
				if (service.Status != ServiceControllerStatus.StopPending)
					service.Stop();
				service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
			}

			service.Start();
			service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
		}
	}

	public static bool IsCurrentUserAdministrator()
	{
		using (var identity = WindowsIdentity.GetCurrent())
		{
			return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
		}
	}

	public static bool ValidateCredentials(string userName, string password)
	{
		var name = StripMachineName(userName);
		// A name that still holds a backslash or @ after stripping is checked against the domain,
		// e.g. "CORP\svc"; ".\svc" becomes "svc" and is checked against the machine.
		var contextType = name.Contains("\\") || name.Contains("@") ? ContextType.Domain : ContextType.Machine;

		using (var context = new PrincipalContext(contextType))
		{
			return context.ValidateCredentials(name, password);
		}
	}

	/// <summary>
	/// True when the account is a member (also through nested groups) of the local Administrators.
	/// </summary>
	public static bool UserIsAdmin(string userName)
	{
		var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

		using (var context = new PrincipalContext(ContextType.Machine))
		using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, administrators.Value))
		{
			if (group == null)
				return false;

			var name = StripMachineName(userName);
			// GetMembers(true) expands nested groups. The bare SAM name is compared with the
			// stripped name, and the UPN with the name exactly as given, both ignoring case.
			return group.GetMembers(true).Any(m => string.Equals(m.SamAccountName, name, StringComparison.OrdinalIgnoreCase) ||
			                                       string.Equals(m.UserPrincipalName, userName, StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>
	/// ".\name" and "MACHINE\name" become "name"; other domains are kept.
	/// </summary>
	private static string StripMachineName(string userName)
	{
		var parts = userName.Split('\\');
		// Only a name with exactly one backslash is stripped: on a machine named PC01, "PC01\svc"
		// gives "svc", while "a\b\c" is returned unchanged.
		if (parts.Length == 2 && (parts[0] == "." || string.Equals(parts[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
			return parts[1];

		return userName;
	}
}

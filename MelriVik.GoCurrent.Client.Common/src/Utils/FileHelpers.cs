using System.Security.AccessControl;
using System.Security.Principal;

namespace MelriVik.GoCurrent.Client.Common.Utils;

public static class FileHelpers
{
	/// <summary>
	/// Lets local users modify the instances folder and everything created in it.
	/// </summary>
	public static void GrantInstancesDir(string dir)
	{
		var security = Directory.GetAccessControl(dir);
		var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

		security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
			InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

		Directory.SetAccessControl(dir, security);
	}
}

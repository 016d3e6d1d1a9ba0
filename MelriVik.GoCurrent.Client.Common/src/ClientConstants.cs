namespace MelriVik.GoCurrent.Client.Common;

/// <summary>
/// Default folders of the client and the fixed guids of the two sources that are not servers.
/// </summary>
public static class ClientConstants
{
	/// <summary>
	/// Holds ClientData.json, ClientSettings.json, Servers.json, Installed\, FileLists\ and the
	/// source list caches.
	/// </summary>
	public static string DefaultClientDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelriVik", "UpdateService");

	public static string DefaultInstancesDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MelriVik", "UpdateService", "Instances");

	public static string DefaultFileStorageDir { get; } = Path.Combine(DefaultClientDirectory, "FileStorage");

	/// <summary>
	/// Packages imported from a folder or zip file (FilePackageSource).
	/// </summary>
	public static Guid FilePackageSourceGuid { get; } = new Guid("3c964cb0-0a31-4d35-9749-ed7589b7b4b1");

	/// <summary>
	/// Packages whose files are all in the file storage already (LocalPackageSource).
	/// </summary>
	public static Guid LocalPackageSourceGuid { get; } = new Guid("8ce6275f-69ca-4a08-8462-ddc44ad4c28c");
}

using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.FileRegistry;
using MelriVik.GoCurrent.Common.Files;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Utils;

namespace MelriVik.GoCurrent.Client.Common.Packages;

/// <summary>
/// What is installed on this client, kept under the client directory: one file per installed
/// package in Installed\ ([instance\]id.json), one file list per package hash in FileLists\
/// (AB\CDEF….json) and the install waiting for the client service in PendingInstall.json.
/// </summary>
public class PackageRegistry
{
	public PackageRegistry(string clientDirectory)
	{
		Directory = clientDirectory;
		FileListDir = Path.Combine(clientDirectory, "FileLists");
		InstalledDir = Path.Combine(clientDirectory, "Installed");
		System.IO.Directory.CreateDirectory(FileListDir);
		InstalledPackages = new FileRegistry<PackageContext>(InstalledDir, c => c.Package.ToFileName("json"));
	}

	/// <summary>
	/// The client directory.
	/// </summary>
	public string Directory { get; }

	public string FileListDir { get; }

	public string InstalledDir { get; }

	public FileRegistry<PackageContext> InstalledPackages { get; }

	private string PendingInstallFile => Path.Combine(Directory, "PendingInstall.json");

	public IEnumerable<PackageContext> GetAllInstalled()
	{
		return InstalledPackages.GetAll().Select(d => d.Data);
	}

	/// <summary>
	/// Files in Installed\ that could not be read.
	/// </summary>
	public IEnumerable<FileNameInfo> GetAllInstalledPackagesWithErrors()
	{
		return InstalledPackages.GetInstalledPackagesWithJsonErrors();
	}

	/// <summary>
	/// The package installed in the instance, or else the same package installed without an
	/// instance; null when neither is installed.
	/// </summary>
	public PackageContext? GetInstalled(string packageId, string? instanceName = null)
	{
		var installed = InstalledPackages.GetData(ExtensionHelpers.ToFileName(packageId, instanceName, "json"))?.Data;

		if (installed == null && !string.IsNullOrEmpty(instanceName))
		{
			installed = InstalledPackages.GetData(ExtensionHelpers.ToFileName(packageId, null, "json"))?.Data;
		}

		return installed;
	}

	public IEnumerable<PackageContext> GetInstalledInstance(string instanceName)
	{
		return GetAllInstalled().Where(p => string.Equals(p.Package.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Instance names that installed packages use.
	/// </summary>
	public IEnumerable<string> GetOccupiedInstanceNames()
	{
		return GetAllInstalled()
			.Select(p => p.Package.InstanceName)
			.Where(n => !string.IsNullOrWhiteSpace(n))
			.Distinct(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Installed packages that were asked for, not only pulled in as dependencies.
	/// </summary>
	public IEnumerable<PackageInfo> GetSelected()
	{
		return GetAllInstalled().Where(p => p.Package.Selected).Select(p => p.Package);
	}

	/// <summary>
	/// Writes the package's entry, replacing an earlier one.
	/// </summary>
	public void UpdateInstalled(PackageContext packageContext)
	{
		InstalledPackages.NewData(packageContext, true).Save();
	}

	public void RemoveInstalled(PackageContext packageContext)
	{
		InstalledPackages.RemoveData(packageContext);
	}

	public bool TestFileListForPackage(string packageHash)
	{
		return File.Exists(GetFileListPath(packageHash));
	}

	public void SaveFileListForPackage(string packageHash, List<PackageFile> fileList)
	{
		JsonData<List<PackageFile>>.SerializeToFile(fileList, GetFileListPath(packageHash));
	}

	public List<PackageFile> GetFileListForPackage(string packageHash)
	{
		return JsonData<List<PackageFile>>.DeserializeFromFile(GetFileListPath(packageHash));
	}

	/// <summary>
	/// Keeps the install for the client service to run; replaces one kept before.
	/// </summary>
	public void SavePending(InstallInstruction installInstruction)
	{
		JsonData<PendingInstall>.SerializeToFile(new PendingInstall { InstallInstruction = installInstruction }, PendingInstallFile);
	}

	public void RemovePending()
	{
		if (File.Exists(PendingInstallFile))
		{
			File.Delete(PendingInstallFile);
		}
	}

	private string GetFileListPath(string packageHash)
	{
		return Path.Combine(FileListDir, HashHelpers.GetHexFilenameFromBase64(packageHash) + ".json");
	}
}

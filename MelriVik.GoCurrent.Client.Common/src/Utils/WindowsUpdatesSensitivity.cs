/*
 * Reports whether any given manifest is marked as sensitive to Windows Updates. The first check
 * also returns false whenever PackageEngineHelpers reports that no restart is required.
 */
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Configs;
using System.ServiceProcess;

namespace MelriVik.GoCurrent.Client.Common.Utils;

public static class WindowsUpdatesSensitivity
{
	public static bool CheckForWindowsUpdateSensitivity(IEnumerable<Manifest> manifests)
	{
		//If the client doesn't need a restart then we don't care
		if (PackageEngineHelpers.RestartRequired() == false)
			return false;

		foreach (var manifest in manifests)
		{
			if (manifest.WindowsUpdateSensitive)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Does the same scan without the restart condition. An empty sequence gives false.
	/// </summary>
	public static bool CheckIfWindowsUpdateSensitive(IEnumerable<Manifest> manifests)
	{
		foreach (var manifest in manifests)
		{
			if (manifest.WindowsUpdateSensitive)
				return true;
		}

		return false;
	}
}

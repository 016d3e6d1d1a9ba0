namespace MelriVik.GoCurrent.Client.Common.AppData;

/// <summary>
/// Client settings saved as ClientSettings.json.
/// </summary>
public class ClientSettings
{
	public string FileStorageDirectory { get; set; } = ClientConstants.DefaultFileStorageDir;

	/// <summary>
	/// Stored files no installed package needs are deleted after this many days without access.
	/// </summary>
	public int FileCleanupIntervalDays { get; set; } = 60;

	/// <summary>
	/// Null means ClientConstants.DefaultInstancesDir.
	/// </summary>
	public string? InstancesInstallDir { get; set; }

	public string? UpdateServiceSupportUrl { get; set; }

	public string? ServiceUser { get; set; }

	/// <summary>
	/// Encrypted with EncryptDecrypt.
	/// </summary>
	public string? ServiceUserPassword { get; set; }

	public string? TestScript { get; set; }

	public string? TestScriptArguments { get; set; }

	public string? TestScriptOutputParameterName { get; set; }

	public string? TestScriptResultFileParameterName { get; set; }
}

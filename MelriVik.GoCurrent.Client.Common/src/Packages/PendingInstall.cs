using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Packages;

/// <summary>
/// Holds an install instruction waiting to be carried out.
/// </summary>
public class PendingInstall
{
	public InstallInstruction? InstallInstruction { get; set; }
}

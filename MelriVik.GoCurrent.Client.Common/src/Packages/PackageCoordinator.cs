/*
 * Maps each package command type to the progress text shown while that step runs, with the package
 * id filled in.
 */
namespace MelriVik.GoCurrent.Client.Common.Packages;

public static class PackageCoordinator
{
	/// <summary>
	/// Progress text for a package command, e.g. "Installing my-package...".
	/// </summary>
	public static string GetInstallText(CommandType commandType, string packageId)
	{
		switch (commandType)
		{
			// Most texts end in an ellipsis because the step is still running.
			case CommandType.PreInstall:
				return $"Preparing to install {packageId}...";
			case CommandType.Install:
				return $"Installing {packageId}...";
			case CommandType.PostInstall:
				return $"Finishing install of {packageId}...";
			case CommandType.PreUpdate:
				return $"Preparing to update {packageId}...";
			case CommandType.Update:
				return $"Updating {packageId}...";
			case CommandType.PostUpdate:
				return $"Finishing update of {packageId}...";
			case CommandType.PreRemove:
				return $"Preparing to remove {packageId}...";
			case CommandType.Remove:
				return $"Removing {packageId}...";
			case CommandType.Rollback:
				return $"Rolling back {packageId}...";
			case CommandType.Finalize:
				return $"Finalizing {packageId}...";
			case CommandType.Skip:
				return $"Skipping {packageId}...";
			case CommandType.Cancel:
				return $"Canceling {packageId}...";
			// RemoveInstanceFailed and Completed describe an end state, so their texts have no
			// ellipsis.
			case CommandType.RemoveInstanceFailed:
				return $"Removing instance of {packageId} failed.";
			case CommandType.Completed:
				return $"{packageId} completed.";
			default:
				// Any value not listed falls back to the enum name followed by the id and an
				// ellipsis.
				return $"{commandType} {packageId}...";
		}
	}
}

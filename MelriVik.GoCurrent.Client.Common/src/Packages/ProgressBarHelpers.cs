/*
 * Pushes overall and per-package progress values onto IProgressBar instances and then asks each
 * bar to redraw. Overall progress becomes a whole percentage capped at 100, and a zero total shows
 * as an indeterminate bar. Per-package progress falls back to generated activity text when none is
 * given.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Common.Downloader;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.Packages;

public class ProgressBarHelpers
{
	public static async Task OverallUpdate(OverallProgress progress, IProgressBar overallProgressBar)
	{
		// A zero total would divide by zero in GetPercentage, so the bar is shown as indeterminate
		// instead.
		if (progress.Total == 0)
		{
			overallProgressBar.Indeterminate = true;
		}
		else
		{
			var percentage = GetPercentage(progress);
			overallProgressBar.Percent = percentage;
			overallProgressBar.Indeterminate = false;
			// Error is overwritten only when the progress states a value, so otherwise an earlier
			// error flag stays on the bar.
			if (progress.Error != null)
				overallProgressBar.Error = progress.Error.Value;
		}

		if (string.IsNullOrWhiteSpace(progress.Description))
		{
			overallProgressBar.Status = "";
		}
		else
		{
			overallProgressBar.Status = progress.Description;
		}
		await overallProgressBar.Update().ConfigureAwait(false);
	}
	
	public static async Task PackageUpdate(IProgressBar packageProgressBar, PackageProgress packageProgress)
	{
		if (string.IsNullOrWhiteSpace(packageProgress.Activity))
		{
			packageProgressBar.Activity = PackageCoordinator.GetInstallText(packageProgress.CommandType, packageProgress.Id);
		}
		else
		{
			packageProgressBar.Activity = packageProgress.Activity;
		}

		// A single space rather than an empty string is used when there is no status.
		packageProgressBar.Status = packageProgress.Status ?? " ";
		packageProgressBar.Indeterminate = packageProgress.Indeterminate;
		packageProgressBar.Percent = packageProgress.Percent;
		if (packageProgress.CommandType == CommandType.RemoveInstanceFailed)
			packageProgressBar.Error = true;
		
		await packageProgressBar.Update();
	}
	public static int GetPercentage(OverallProgress progress)
	{
		// Integer arithmetic truncates, so Current 3 of Total 8 gives 300/8 = 37. A Current above
		// Total is capped to 100 below, with a stack trace logged at debug level.
		var percentage = 100*progress.Current/progress.Total;

		if (percentage > 100)
		{
			Log.Instance.Debug("Percent went over 100%");
			if (Log.Instance.LogLevel == LogLevel.Debug)
			{
				var st = new StackTrace();
				Log.Instance.Debug(st.ToString());
			}

			percentage = 100;
		}

		return percentage;
	}
}

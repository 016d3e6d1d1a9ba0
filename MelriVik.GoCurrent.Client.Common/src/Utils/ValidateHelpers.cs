namespace MelriVik.GoCurrent.Client.Common.Utils;

public static class ValidateHelpers
{
	/// <summary>
	/// Returns an error text, or null when the folder can hold instances.
	/// </summary>
	public static string? ValidateInstancesDirectory(string dir)
	{
		if (string.IsNullOrWhiteSpace(dir))
			return "The directory must be given.";

		if (dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			return "The directory contains characters that are not allowed in a path.";

		if (!Path.IsPathRooted(dir))
			return "The directory must be a full path.";

		if (File.Exists(dir))
			return "The path is a file, not a directory.";

		return null;
	}
}

using MelriVik.GoCurrent.Common.Configs;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Client.Common.Utils;

public static class ManifestExtensions
{
	/// <summary>
	/// A query for exactly the manifest's version, served by the given server (e.g. the file
	/// package source the manifest was imported into).
	/// </summary>
	public static PackageQuery ToPackageQuery(this Manifest manifest, string instanceName, UpdateStrategy? updateStrategy, Guid serverGuid)
	{
		return new PackageQuery(manifest.Id, VersionQuery.Parse("=" + manifest.GetVersion().ToNormalizedString()), instanceName, updateStrategy, serverGuid);
	}
}

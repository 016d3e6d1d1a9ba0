/*
 * Persisted client state: a generated identifier, container and default service user flags, SQL
 * Server history, and installed package history. The package history starts as an empty list
 * rather than null.
 */
using System.Runtime.Serialization;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.AppData;

[DataContract]
public class ClientData
{
	[DataMember]
	public Guid Id { get; set; }

	[DataMember]
	public bool? IsContainer { get; set; }
		
	[DataMember]
	public bool DefaultServiceUserCreated { get; set; }

	[DataMember]
	public List<string>? SqlServerHistory { get; set; }

	[DataMember]
	public List<PackageHistory> InstalledPackagesHistory { get; set; } = new List<PackageHistory>();
}

/*
 * Describes the data kept for one package, including its version and previous version, the
 * instance it belongs to, and the process type and version. Each member is marked for
 * data-contract serialization.
 */
using System.Runtime.Serialization;

namespace MelriVik.GoCurrent.Client.Common.Interfaces;

public interface IPackage
{
	[DataMember]
	string PackageId { get; set; }

	[DataMember]
	string PackageName { get; set; }

	[DataMember]
	DateTime Date { get; set; }

	[DataMember]
	string Version { get; set; }

	[DataMember]
	string PreviousVersion { get; set; }

	[DataMember]
	bool IsInstance { get; set; }

	[DataMember]
	string InstanceName { get; set; }

	[DataMember]
	string Process { get; set; }

	[DataMember]
	string ProcessType { get; set; }

	[DataMember]
	string ProcessTypeVersion { get; set; }
}

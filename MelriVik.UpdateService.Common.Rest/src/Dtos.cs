/*
 * Request and response bodies of the package server's REST API, mapped by Newtonsoft.Json.
 * ProblemDetails and GroupDto keep undeclared JSON members through JsonExtensionData, and
 * ServerInfoDto and ClientCommand carry their enums as names via StringEnumConverter. The types
 * nest: an installer holds packages and instruction links, an instruction holds steps, a step
 * holds arguments, and install telemetry holds packages and executions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MelriVik.UpdateService.Common.Rest
{
	/// <summary>
	/// RFC 7807 error body; members the type does not name (such as "errors") land in
	/// AdditionalProperties as JSON tokens.
	/// </summary>
	public partial class ProblemDetails
	{
		public string Title { get; set; }

		/// <summary>
		/// Nullable, so a body without a status reads as null rather than 0.
		/// </summary>
		public int? Status { get; set; }

		public string Detail { get; set; }

		/// <summary>
		/// Newtonsoft fills this with every JSON member that no declared property matches and
		/// writes those members back when serializing. The initializer keeps it non-null when
		/// nothing extra arrives.
		/// </summary>
		[JsonExtensionData]
		public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
	}

	public partial class ValidationProblemDetails : ProblemDetails
	{
	}

	public partial class GroupDto
	{
		/// <summary>
		/// GroupDto declares no other property, so every member of a group object lands here.
		/// </summary>
		[JsonExtensionData]
		public IDictionary<string, object> AdditionalProperties { get; set; } = new Dictionary<string, object>();
	}

	public enum AuthenticationType
	{
		/// <summary>
		/// None is 0, the enum default, so an unset value equals None.
		/// </summary>
		None = 0,
		Microsoft = 1,
	}

	public partial class ServerInfoDto
	{
		public string Name { get; set; }
		public Guid ServerId { get; set; }
		public string Version { get; set; }

		/// <summary>
		/// ItemConverterType applies StringEnumConverter to each element, so the list is read and
		/// written as names such as "Microsoft" instead of 0 or 1.
		/// </summary>
		[JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
		public ICollection<AuthenticationType> ClientAuthenticationType { get; set; }
	}

	public partial class MicrosoftSettingsDto
	{
		public string ClientId { get; set; }
		public string AuthorityEndpoint { get; set; }
	}

	public partial class UserDto
	{
		public string Email { get; set; }
	}

	public partial class LoginDto
	{
		public string Token { get; set; }
		/// <summary>
		/// This is the expiry of Token, and because it is not nullable it cannot use null to mean
		/// "no expiry".
		/// </summary>
		public DateTimeOffset TokenExpires { get; set; }
	}

	public partial class TokenDto
	{
		public string Token { get; set; }
	}

	public partial class PersonalTokenDto
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public DateTimeOffset ExpirationDate { get; set; }
	}

	public partial class PackageVersionDto
	{
		public string PackageId { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string Version { get; set; }
	}

	public partial class PackageVersionFileDto
	{
		public string FilePath { get; set; }
		public string Hash { get; set; }
		public long Size { get; set; }
		public long CompressedSize { get; set; }
		public string CompressedHash { get; set; }
		public bool Prefetch { get; set; }
		public bool Store { get; set; }
	}

	public partial class PackageVersionFileDtoPagedResult
	{
		public ICollection<PackageVersionFileDto> Data { get; set; }
	}

	public partial class InstallerDto
	{
		public Guid InstallerId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public ICollection<InstallerPackageDto> Packages { get; set; }
		public ICollection<InstallerInstructionDto> Instructions { get; set; }
	}

	public partial class InstallerPackageDto
	{
		public string PackageId { get; set; }
		public string VersionQuery { get; set; }
		public string InstanceNameSuggestion { get; set; }
		public string UpdateStrategy { get; set; }
		public string Description { get; set; }
		public int Index { get; set; }
	}

	public partial class InstallerPackageDtoPagedResult
	{
		public ICollection<InstallerPackageDto> Data { get; set; }
	}

	public partial class InstallerInstructionDto
	{
		public int InstallerInstructionId { get; set; }
		public Guid InstallInstructionId { get; set; }
	}

	public partial class InstallInstructionDto
	{
		/// <summary>
		/// Nullable, so an instruction can be sent without an id of its own, whereas each step's
		/// InstallInstructionId is a non-nullable Guid and always holds a value.
		/// </summary>
		public Guid? InstallInstructionId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public ICollection<InstallInstructionStepDto> Steps { get; set; }
	}

	public partial class InstallInstructionStepDto
	{
		/// <summary>
		/// The step's own id is nullable, as on the instruction, while InstallInstructionId links
		/// the step to its instruction.
		/// </summary>
		public Guid? InstallInstructionStepId { get; set; }
		public Guid InstallInstructionId { get; set; }
		public string PackageId { get; set; }
		public string InstanceName { get; set; }
		public string VersionQuery { get; set; }
		public ICollection<InstallInstructionStepArgumentDto> Arguments { get; set; }
		public bool Remove { get; set; }
		public int Index { get; set; }
	}

	public partial class InstallInstructionStepArgumentDto
	{
		public Guid InstallInstructionStepArgumentId { get; set; }
		public Guid InstallInstructionStepId { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public partial class InstallTelemetryDto
	{
		public Guid Guid { get; set; }
		public Guid ClientGuid { get; set; }
		public Guid? ServerOrigin { get; set; }
		/// <summary>
		/// Start always holds a value, while each nullable time after it can stay null in the
		/// report.
		/// </summary>
		public DateTimeOffset Start { get; set; }
		public DateTimeOffset? End { get; set; }
		public DateTimeOffset? DownloadStart { get; set; }
		public DateTimeOffset? DownloadEnd { get; set; }
		public DateTimeOffset? InstallStart { get; set; }
		public DateTimeOffset? InstallEnd { get; set; }
		public string User { get; set; }
		public string ClientType { get; set; }
		public string ClientVersion { get; set; }
		public string ComponentType { get; set; }
		public bool RestartRequired { get; set; }
		public bool Error { get; set; }
		public string ClientLabel { get; set; }
		public Guid? ClientId { get; set; }
		public string ApiUser { get; set; }
		public Guid? ApiUserId { get; set; }
		public ICollection<InstallTelemetryPackageDto> Packages { get; set; }
		public ICollection<InstallTelemetryExecutionDto> Executions { get; set; }
	}

	public partial class InstallTelemetryPackageDto
	{
		public string PackageId { get; set; }
		public string PackageVersion { get; set; }
		public string PreviousVersion { get; set; }
		/// <summary>
		/// Parameter values are held as strings, so any typed value travels as text.
		/// </summary>
		public IDictionary<string, string> Parameters { get; set; }
		public string InstanceName { get; set; }
		public string Hash { get; set; }
		public string Command { get; set; }
		public bool Selected { get; set; }
	}

	public partial class InstallTelemetryExecutionDto
	{
		public string PackageId { get; set; }
		public string InstanceName { get; set; }
		public string Command { get; set; }
		/// <summary>
		/// Unlike the run's phase times, an execution's Start and End are not nullable, so both
		/// always carry a value.
		/// </summary>
		public DateTimeOffset Start { get; set; }
		public DateTimeOffset End { get; set; }
		public bool Error { get; set; }
		public string ErrorMessage { get; set; }
		public string ErrorStackTrace { get; set; }
		public string ErrorScriptStackTrace { get; set; }
		public bool RestartRequired { get; set; }
		public string Log { get; set; }
		public string EventLogs { get; set; }
	}

	/// <summary>
	/// ProcessInstaller is the only command type and is also the value of an unset
	/// ClientCommand.Type.
	/// </summary>
	public enum ClientCommandType
	{
		ProcessInstaller = 0,
	}

	public partial class ClientCommand
	{
		/// <summary>
		/// StringEnumConverter writes Type as "ProcessInstaller" rather than 0 and reads that name
		/// back.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public ClientCommandType Type { get; set; }
		public string Data { get; set; }
	}
}

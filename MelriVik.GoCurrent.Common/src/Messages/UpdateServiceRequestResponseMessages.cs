/*
 * Defines the request and response shapes for package file, installer, package version, source
 * list and server info calls. Most are plain property bags. GetInstallerRequest and
 * GetInstallerResponse are WCF message contracts: their scalar members travel as SOAP headers
 * marked MustUnderstand, and their payload is one stream body member. GetInstallerResponse owns
 * its download stream and releases it on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Enums;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Messages
{
    public class LabelValueModel
    {
        public string Label { get; set; }

        public string Value { get; set; }

        public LabelValueModel(string label, string value)
        {
            Label = label;
            Value = value;
        }

        /// <summary>
        /// Returns only the label, so wherever this object is turned into text, the label is shown
        /// and Value is not.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    public class GetFilesForPackageRequest
    {
        public string PackageId { get; set; }
        /// <summary>
        /// Typed as SemanticVersion here, whereas the package version details and installer package
        /// requests carry the version as a plain string.
        /// </summary>
        public SemanticVersion Version { get; set; }
    }

    public class GetFilesForPackageResponse
    {
        public List<PackageFile> PackageFiles { get; set; }
    }

    public class GetInstallerDetailRequest
    {
        public Guid InstallerGuid { get; set; }
    }

    public class GetInstallerDetailResponse
    {
        public InstallerDetails Installer { get; set; }
    }

    public class GetInstallerPackagesRequest
    {
        public Guid InstallerGuid { get; set; }
    }

    public class GetInstallerPackagesResponse
    {
        public List<InstallerPackage> InstallerPackages { get; set; }
    }

    /// <summary>
    /// Request an installer currently configured of provide an installer settings. The latter can be used to show how it looks without it.
    /// </summary>
    [MessageContract]
    public class GetInstallerRequest
    {
        /// <summary>
        /// The installer guid if we are to use an installer that was configured.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public Guid? InstallerGuid { get; set; }

        /// <summary>
        /// Sent as a header because the body of this contract holds only the File stream.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public bool Debug { get; set; }

        /// <summary>
        /// The only body member, so all other request data has to ride in the headers above.
        /// </summary>
        [MessageBodyMember]
        public Stream File { get; set; }
    }

    [MessageContract]
    public class GetInstallerResponse : IDisposable
    {
        /// <summary>
        /// Download stream
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream DownloadStream { get; set; }

        /// <summary>
        /// Name is a header for the same reason: the body carries only the download stream, so the
        /// name must reach the receiver outside it.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Name { get; set; }

        public void Dispose()
        {
            // The null check makes Dispose a no-op when no stream was set, for example on a
            // response that was never filled.
            DownloadStream?.Dispose();
        }
    }

    public class GetPackageVersionDetailsRequest
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }

    public class GetPackageVersionDetailsResponse
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
    }

    public class GetPackageVersionRequest
    {
        public string PackageId { get; set; }

        public Guid ClientGuid { get; set; }
    }

    public class GetPackageVersionResponse
    {
        public string Version { get; set; }
    }

    public class GetSelectedFilesForPackageRequest
    {
        public string PackageId { get; set; }
        public SemanticVersion Version { get; set; }

        public List<string> Paths { get; set; }
    }

    public class GetSelectedFilesForPackageResponse
    {
        public List<PackageFile> PackageFiles { get; set; }
    }

    public class GetServerSubscriptionsResponse
    {
        public List<ServerSubscription> ServerSubscriptions { get; set; }
    }

    public class GetSourceListRequest
    {
        /// <summary>
        /// Both filters are nullable, so a request can leave out either value instead of sending a
        /// default.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        public Guid? ServerGuid { get; set; }
    }

    /// <summary>
    /// Response object of getSourceList request
    /// </summary>
    public class GetSourceListResponse
    {
        /// <summary>
        /// Json serialized SourceList.cs
        /// </summary>
        public string SourceListJson { get; set; }
    }

    public class SetInstallerPackageRequest
    {
        /// <summary>
        /// Nullable, so the request can leave the position out entirely; no default index is
        /// applied in this class.
        /// </summary>
        public int? AtIndex { get; set; }

        public Guid InstallerGuid { get; set; }

        public string PackageId { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Nullable in the same way as AtIndex, so leaving the strategy out is distinct from
        /// sending any enum value.
        /// </summary>
        public UpdateStrategy? UpdateStrategy { get; set; }

        public string InstanceNameSuggestion { get; set; }

        /// <summary>
        /// Name to display in searches. If left empty DisplayName field from the wrapped package is chosen instead.
        /// </summary>
        public string Description { get; set; }
    }

    public class WcfServerInfoDto
    {
        public Guid ServerId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string RedirectUrl { get; set; }
    }
}

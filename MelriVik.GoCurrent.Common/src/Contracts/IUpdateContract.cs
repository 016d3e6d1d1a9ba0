/*
 * A WCF contract for querying update data: source lists, installer details and packages, and
 * package versions and version details, each with its own request and response types.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Common.Contracts
{
    [ServiceContract]
    public interface IUpdateContract
    {
        [OperationContract]
        GetSourceListResponse GetSourceList(GetSourceListRequest request);

        [OperationContract]
        GetInstallerDetailResponse GetInstallerDetails(GetInstallerDetailRequest request);

        [OperationContract]
        GetInstallerPackagesResponse GetInstallerPackages(GetInstallerPackagesRequest request);

        [OperationContract]
        GetPackageVersionResponse GetPackageVersion(GetPackageVersionRequest request);

        [OperationContract]
        GetPackageVersionDetailsResponse GetPackageVersionDetails(GetPackageVersionDetailsRequest request);

        /// <summary>
        /// Unlike the other operations, this one takes no request message and returns a server-info
        /// object.
        /// </summary>
        [OperationContract]
        WcfServerInfoDto GetServerInfo();
    }
}

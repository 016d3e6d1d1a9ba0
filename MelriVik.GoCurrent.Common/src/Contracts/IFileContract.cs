/*
 * A WCF contract for fetching files: one file per request, all files for a package, or only a
 * selected set, each using its own request and response message pair.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Messages;

namespace MelriVik.GoCurrent.Common.Contracts
{
    [ServiceContract]
    public interface IFileContract
    {
        [OperationContract]
        FileMessage GetFile(FileRequestMessage request);

        [OperationContract]
        GetFilesForPackageResponse GetFilesForPackage(GetFilesForPackageRequest request);

        [OperationContract]
        GetSelectedFilesForPackageResponse GetSelectedFilesForPackage(GetSelectedFilesForPackageRequest request);
    }
}

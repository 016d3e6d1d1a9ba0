// Small replacement for the NuGet package Microsoft.Azure.Storage.DataMovement (not restorable here):
// only the members the Common library calls - TransferManager.DownloadAsync, DownloadOptions,
// SingleTransferContext with its progress handler, and TransferStatus.BytesTransferred. The download
// itself is done by Microsoft.Azure.Storage.Blob (CloudBlob.DownloadToStreamAsync), which keeps the
// blob client's request options (timeouts, retry policy).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Storage.Blob;
using Microsoft.Azure.Storage.Core.Util;

namespace Microsoft.Azure.Storage.DataMovement
{
    public static class TransferManager
    {
        /// <summary>
        /// Downloads the blob into the stream, reporting the bytes transferred so far to the
        /// context's progress handler.
        /// </summary>
        public static Task DownloadAsync(CloudBlob sourceBlob, Stream destStream, DownloadOptions options,
            SingleTransferContext context, CancellationToken cancellationToken)
        {
            var requestOptions = new BlobRequestOptions
            {
                DisableContentMD5Validation = options?.DisableContentMD5Validation
            };
            var progress = context?.ProgressHandler == null ? null : new StorageProgressAdapter(context.ProgressHandler);
            return sourceBlob.DownloadToStreamAsync(destStream, null, requestOptions, null, progress, cancellationToken);
        }

        private class StorageProgressAdapter : IProgress<StorageProgress>
        {
            private readonly IProgress<TransferStatus> _target;

            public StorageProgressAdapter(IProgress<TransferStatus> target)
            {
                _target = target;
            }

            public void Report(StorageProgress value) => _target.Report(new TransferStatus(value.BytesTransferred));
        }
    }

    public class DownloadOptions
    {
        public bool DisableContentMD5Validation { get; set; }
    }

    public class SingleTransferContext
    {
        public IProgress<TransferStatus> ProgressHandler { get; set; }
    }

    public sealed class TransferStatus
    {
        internal TransferStatus(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; }
    }
}

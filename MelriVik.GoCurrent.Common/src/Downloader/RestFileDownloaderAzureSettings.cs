/*
 * Holds a blob container URL with its expiry and lazily builds one client per storage SDK from
 * that URL, reusing it afterwards; changing Url later does not rebuild an existing client.
 */
using System;
using Azure.Storage.Blobs;
using Microsoft.Azure.Storage.Blob;

namespace MelriVik.GoCurrent.Common.Downloader
{
    internal class RestFileDownloaderAzureSettings
    {
        private BlobContainerClient _blobContainerClient;
        private CloudBlobContainer _cloudBlobContainerClient;

        public string Url { get; set; }
        public DateTimeOffset ExpiryDate { get; set; }

        public BlobContainerClient GetBlobContainerClient() => _blobContainerClient = _blobContainerClient ?? new BlobContainerClient(new Uri(Url));
        public CloudBlobContainer GetCloudBlobContainerClient() => _cloudBlobContainerClient = _cloudBlobContainerClient ?? new CloudBlobContainer(new Uri(Url));
    }
}

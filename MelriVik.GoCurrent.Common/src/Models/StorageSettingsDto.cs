/*
 * Gives a storage type, an Azure Storage connection URI and when these settings expire.
 */
using System;

namespace MelriVik.GoCurrent.Common.Models
{
    public class StorageSettingsDto
    {
        public StorageType StorageType { get; set; }
        public string AzureStorageConnectionUri { get; set; }
        public DateTimeOffset Expires { get; set; }
    }
}

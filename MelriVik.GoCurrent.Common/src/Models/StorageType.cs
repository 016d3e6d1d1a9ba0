namespace MelriVik.GoCurrent.Common.Models
{
    /// <summary>
    /// Where a server keeps package files (api/v1/files/storage); read by name or number.
    /// </summary>
    public enum StorageType
    {
        FileStorage = 0,
        AzureBlob = 1
    }
}

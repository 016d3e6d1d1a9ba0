/*
 * Carries a downloaded file stream, whether the server accepts ranged requests, and the
 * CompressHash value.
 */
using System.IO;

namespace MelriVik.GoCurrent.Common.RestClient.Models
{
    public class FileResponse
    {
        public Stream Stream { get; set; }
        public bool AcceptsRanges { get; set; }
        public string CompressHash { get; set; }
    }
}

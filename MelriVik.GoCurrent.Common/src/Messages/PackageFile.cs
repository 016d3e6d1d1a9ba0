/*
 * Describes one package file: its hash, destination, size, compressed size and hash, and the
 * Prefetch and Store flags.
 */
namespace MelriVik.GoCurrent.Common.Messages
{
    public class PackageFile
    {
        public string Hash { get; set; }

        public string Destination { get; set; }
        public long Size { get; set; }

        public long CompressedSize { get; set; }
        public string CompressedHash { get; set; }

        public bool Prefetch { get; set; }
        public bool Store { get; set; }
    }
}

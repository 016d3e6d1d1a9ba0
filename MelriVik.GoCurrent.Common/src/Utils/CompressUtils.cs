using System.IO;
using System.IO.Compression;

namespace MelriVik.GoCurrent.Common.Utils
{
    public class CompressUtils
    {
        /// <summary>
        /// Creates the zip file with one file.
        /// </summary>
        /// <param name="zipFilePath">The zip FILE path (ex: c:\path\to\file.zip).</param>
        /// <param name="filePath">The file path (ex: c:\other\path\to\file.ext).</param>
        /// <param name="fileDestPath">The file dest path (ex: file.ext).</param>
        public static void CreateZipFile(string zipFilePath, string filePath, string fileDestPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipFilePath));
            using (var archive = new ZipArchive(File.Open(zipFilePath, FileMode.CreateNew), ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(filePath, fileDestPath);
            }
        }

        /// <summary>
        /// Creates the zip file.
        /// </summary>
        /// <param name="sourcePath">The source path.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="fileName">Name of the file.</param>
        public static void CreateEntryFromFile(string sourcePath, string destinationPath, string fileName)
        {
            using (var archive = new ZipArchive(File.Open(destinationPath, FileMode.Create), ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(sourcePath, fileName);
            }
        }
    }
}

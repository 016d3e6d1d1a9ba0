/*
 * Turns a string into Base64 text holding a 4-byte length prefix followed by GZip data, and back
 * again. Compress writes the UTF-8 byte count of the original in BitConverter's machine byte
 * order, then the compressed bytes. Decompress reads that count to size its output buffer before
 * inflating the rest. Empty strings pass through both methods unchanged, and null input throws on
 * the Length check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceModel.Channels;

namespace MelriVik.GoCurrent.Common
{
    public static partial class WcfUtil
    {
        public static string Compress(string text)
        {
            if (text.Length > 0)
            {
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
                var memoryStream = new MemoryStream();
                // leaveOpen is true so memoryStream stays usable after the GZip stream is
                // disposed, which is when it writes its final block and footer.
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                {
                    gZipStream.Write(buffer, 0, buffer.Length);
                }

                memoryStream.Position = 0;

                var compressedData = new byte[memoryStream.Length];
                memoryStream.Read(compressedData, 0, compressedData.Length);

                var gZipBuffer = new byte[compressedData.Length + 4];
                Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
                // The prefix is a byte count, not a character count: "é" gives 2.
                Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
                return Convert.ToBase64String(gZipBuffer);
            }

            return text;
        }

        public static string Decompress(string compressedText)
        {
            if (compressedText.Length > 0)
            {
                byte[] gZipBuffer = Convert.FromBase64String(compressedText);
                using (var memoryStream = new MemoryStream())
                {
                    int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                    memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                    var buffer = new byte[dataLength];

                    memoryStream.Position = 0;
                    using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                    {
                        int offset = 0;
                        int read;
                        // Read can return fewer bytes than asked, so the loop continues until the
                        // buffer is full or the stream ends.
                        while (offset < buffer.Length && (read = gZipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                        {
                            offset += read;
                        }
                    }

                    return System.Text.Encoding.UTF8.GetString(buffer);
                }
            }

            return compressedText;
        }
    }
}

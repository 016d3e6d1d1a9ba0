using System.IO;
using System.ServiceModel;

namespace MelriVik.GoCurrent.Common.Messages
{
    /// <summary>
    ///     File message used to transfer files in a streaming fashion to/from <see cref="StreamingServiceContract" />.
    /// </summary>
    [MessageContract]
    public class FileMessage
    {
        /// <summary>
        ///     Indicates if the file exists. if not, no stream is returned.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public bool FileExists { get; set; }

        /// <summary>
        ///     The hash of the file. This always refers to the file in its uncompressed state.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Hash { get; set; }

        /// <summary>
        ///     The hash of the file in its compressed state (any compression format).
        ///     Will be null if file is not compressed. In this case, <see cref="Hash" /> should be
        ///     used to check integrity.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string CompressedHash { get; set; }

        /// <summary>
        ///     The size of the file in bytes. If zero <see cref="FileExists" /> is false.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public long Size { get; set; }

        /// <summary>
        ///     The content of the file as either gzip or uncompressed.
        /// </summary>
        [MessageBodyMember(Order = 1)]
        public Stream File { get; set; }

        /// <summary>
        /// Closes and clears the stream so a second call does nothing. This class does not
        /// implement IDisposable, so using blocks will not call it.
        /// </summary>
        public void Dispose()
        {
            if (File != null)
            {
                File.Close();
                File.Dispose();
                File = null;
            }
        }
    }

    [MessageContract]
    public class FileRequestMessage
    {
        /// <summary>
        /// Identifies the file to send by its hash.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public string Hash { get; set; }

        /// <summary>
        /// Offset into the file where sending should begin.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public long StartByte { get; set; }
    }
}

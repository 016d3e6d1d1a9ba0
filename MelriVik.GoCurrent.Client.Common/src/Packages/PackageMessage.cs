using System;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// Represents a message that is shown to the user during a package's command execution.
    /// Messages need to be send from PowerShell delegates, that's why specific constructors are overloaded.
    /// </summary>
    [Serializable]
    public class PackageMessage
    {
        public PackageMessageType Type { get; set; }
        public string Message { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public PackageButtonType? ButtonText { get; set; }
        /// <summary>
        /// The Exception is carried by the message, so serializing it requires the exception to be
        /// serializable.
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// The parameterless constructor is required for deserialization, and it leaves ButtonText
        /// null.
        /// </summary>
        public PackageMessage()
        {
            // Needed constructor to serialize
        }

        public PackageMessage(PackageMessageType type, string message, string path = null, string url = null, PackageButtonType buttonText = PackageButtonType.None, Exception exception = null)
        {
            Type = type;
            Message = message;
            Path = path;
            Url = url;

            // ButtonText becomes None rather than null when it is not passed.
            ButtonText = buttonText;
            Exception = exception;
        }

        /// <summary>
        /// The short overload leaves Path, Url, ButtonText and Exception null, which is different
        /// from the longer overload that sets ButtonText to None.
        /// </summary>
        public PackageMessage(PackageMessageType type, string message)
        {
            Type = type;
            Message = message;
        }
    }
}

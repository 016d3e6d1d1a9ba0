using System;
using System.Collections.Generic;

using MelriVik.GoCurrent.Client.Common.Utils;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.Packages
{
    /// <summary>
    /// An object stored in the 'Linker' parameter when an instance package is run, so the package can communicate with the
    /// GoCurrent user.
    /// </summary>
    public class PackageLinkObject
    {
        /// <summary>
        /// Messages build up in write order and are never cleared here; the caller reads them back
        /// after the script runs.
        /// </summary>
        public List<PackageMessage> MessageList { get; } = new List<PackageMessage>();
        /// <summary>
        /// Optional; when null, messages are only collected and not logged.
        /// </summary>
        public Action<PackageMessageType, string> LogAction { get; set; }

        /// <summary>
        /// These wrappers give scripts a separate method per message type, so they do not need to
        /// pass the enum themselves.
        /// </summary>
        public void WriteInfo(string message, string path = null, string url = null, PackageButtonType buttonText = PackageButtonType.None, Exception exception = null)
        {
            WriteMessage(PackageMessageType.Info, message, path, url, buttonText, exception);
        }

        public void WriteWarning(string message, string path = null, string url = null, PackageButtonType buttonText = PackageButtonType.None, Exception exception = null)
        {
            WriteMessage(PackageMessageType.Warning, message, path, url, buttonText, exception);
        }

        public void WriteError(string message, string path = null, string url = null, PackageButtonType buttonText = PackageButtonType.None, Exception exception = null)
        {
            WriteMessage(PackageMessageType.Error, message, path, url, buttonText, exception);
        }

        /// <summary>
        /// Logging happens before the message is added to MessageList, so a logger that throws
        /// prevents the add.
        /// </summary>
        private void WriteMessage(PackageMessageType messageType, string message, string path = null, string url = null, PackageButtonType buttonText = PackageButtonType.None, Exception exception = null)
        {
            // PowerShell passes empty strings instead of nulls, so empty values are treated as missing.
            if (path == "")
                path = null;
            if (url == "")
                url = null;

            // For example, a warning "Disk low" with path C:\x is logged as "ToUser-Warning: Disk
            // low (C:\x)".
            string status = $"ToUser-{messageType}: {message}";
            // When both are given, only the path appears in the log line, while the stored message
            // keeps both.
            if ((path ?? url) != null)
                status += " (" + (path ?? url) + ")"; // Append the path or url to the message.
            LogAction?.Invoke(messageType, status);

            MessageList.Add(new PackageMessage(messageType, message, path, url, buttonText, exception));
        }
    }
}

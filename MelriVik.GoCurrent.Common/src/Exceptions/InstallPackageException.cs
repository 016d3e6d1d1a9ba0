/*
 * Carries a failed package installation's identity, version, the package's own error message,
 * stack trace and command, and whether a restart is required.
 */
using System;

namespace MelriVik.GoCurrent.Common.Exceptions
{
    public class InstallPackageException : GoCurrentException
    {
        public Guid Guid { get; set; }
        public string PackageId { get; set; }
        public string Version { get; set; }
        public string PackageErrorMessage { get; set; }
        public string PackageStackTrace { get; set; }
        public string PackageCommand { get; set; }
        public bool RestartRequired { get; set; }

        /// <summary>
        /// The package's error text and stack trace are stored apart from this exception's own
        /// message.
        /// </summary>
        public InstallPackageException(string message, Guid guid, string packageId, string packageVersion,
            string errorMessage, string stackTrace, string command, bool restartRequired) : base(message) {
            Guid = guid;
            PackageId = packageId;
            Version = packageVersion;
            PackageErrorMessage = errorMessage;
            PackageStackTrace = stackTrace;
            PackageCommand = command;
            RestartRequired = restartRequired;
        }
    }
}

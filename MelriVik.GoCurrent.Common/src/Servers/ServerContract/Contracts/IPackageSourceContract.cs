/*
 * Declares the package-source operations a server contract offers on top of IServerBaseContract.
 * The members are grouped into regions named after the controllers they belong to: package
 * information, package data, server information, telemetry and update scheduling.
 */
using MelriVik.GoCurrent.Common.Messages;
using MelriVik.GoCurrent.Common.Models;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Interfaces;
using MelriVik.GoCurrent.Common.Servers.ServerContract.Models;
using System;
using System.Collections.Generic;
using MelriVik.GoCurrent.Common.SemanticVersioning;

namespace MelriVik.GoCurrent.Common.Servers.ServerContract.Contracts {
    public interface IPackageSourceContract : IServerBaseContract {
        #region Package Information Controller
        /// <summary>
        /// Takes a package id and a client GUID and returns the result as a plain string.
        /// </summary>
        string GetControlVersionQuery(
            string packageId,
            Guid clientId
            );
        #endregion

        #region Package data controller
        List<PackageFile> GetFileList(
            string packageId,
            SemanticVersion version
            );
        #endregion

        #region Server Information controller
        /// <summary>
        /// Both arguments are nullable, so a caller can leave out the timestamp, the source-list
        /// server GUID, or both.
        /// </summary>
        SourceList GetSourceList(
            DateTime? timestamp,
            Guid? sourceListServerGuid
            );
        #endregion

        #region Telemetry controller
        void SendInstallTelemetry(
            InstallTelemetry installTelemetry
            );
        #endregion

        #region Update Scheduler
        /// <summary>
        /// Uses DateTimeOffset for both the input date and the result, so each carries its UTC
        /// offset.
        /// </summary>
        DateTimeOffset GetNextUpdateDateTime(
            Guid clientId,
            string operation,
            DateTimeOffset date
            );
        #endregion
    }
}

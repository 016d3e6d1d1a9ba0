/*
 * Declares the calls one side of a duplex WCF session can make back to the other: an operation
 * report, log entries, a liveness check and package progress. InstallReport and Log are one-way,
 * so the caller gets no reply, while AreYouStillThere and PackageProgress wait for one.
 */
using System;
using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.Contracts
{
    [ServiceContract]
    public interface IIsolatedAgentCallback
    {
        [OperationContract(IsOneWay = true)]
        void InstallReport(OperationReport report);

        [OperationContract(IsOneWay = true)]
        void Log(string message, Exception exception, LogLevel logLevel);

        [OperationContract]
        bool AreYouStillThere();

        [OperationContract]
        void PackageProgress(global::Client.Common.Agent.Models.PackageProgress progress);
    }
}

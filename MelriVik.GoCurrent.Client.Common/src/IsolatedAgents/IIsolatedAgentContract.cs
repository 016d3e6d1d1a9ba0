/*
 * Declares the service the host exposes over a named pipe for agent processes, with
 * IIsolatedAgentCallback as the channel back to each agent. Sessions are required because the
 * service keys agents by session id: Authenticate(pid) comes first, then Ready, and later Log,
 * PackageProgress and InstallReport calls are matched to that pid. Every operation except
 * Authenticate is one-way.
 */
using System;
using System.ServiceModel;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    /// <summary>
    /// Methods invoked by the process isolated agent.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required,CallbackContract = typeof(IIsolatedAgentCallback))]
    public interface IIsolatedAgentContract
    {
        [OperationContract]
        string Authenticate(int pid);

        [OperationContract(IsOneWay = true)]
        void Ready();

        [OperationContract(IsOneWay = true)]
        void Log(string message, Exception exception, LogLevel logLevel);

        [OperationContract(IsOneWay = true)]
        void PackageProgress(global::Client.Common.Agent.Models.PackageProgress progress);

        [OperationContract(IsOneWay = true)]
        void InstallReport(OperationReport report);
    }
}

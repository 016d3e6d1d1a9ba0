using System;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    /// <summary>
    /// Runs one package command and reports its progress; implemented by the isolated (named pipe)
    /// and fallback (file) agent handlers and by the in-process PackageAgent.
    /// </summary>
    public interface IPackageAgentHandler : IDisposable
    {
        event PackageEvents.PackageProgressHandler PackageProgress;

        Task<OperationReport> Execute(PackageContext packageContext, CommandType commandType, AgentPayload payload, CancellationToken cancellationToken = default);
    }
}

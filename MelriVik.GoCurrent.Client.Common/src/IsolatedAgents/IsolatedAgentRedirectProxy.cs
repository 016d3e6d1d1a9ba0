/*
 * Host-side state for one agent session: the pid given at Authenticate, the last OperationReport
 * the agent sent, which IsolatedAgentHandler polls for, and an event that relays progress to
 * subscribers.
 */
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class IsolatedAgentRedirectProxy
    {
        public int Pid { get; }
        public OperationReport Report { get; set; }

        public event PackageEvents.PackageProgressHandler OnPackageProgress;

        public IsolatedAgentRedirectProxy(int pid)
        {
            Pid = pid;
        }
        public void PackageProgress(PackageProgress progress)
        {
            OnPackageProgress?.Invoke(progress);
        }
    }
}

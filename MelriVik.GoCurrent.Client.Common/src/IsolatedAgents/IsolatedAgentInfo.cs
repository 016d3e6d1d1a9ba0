/*
 * Per-agent state kept by IsolatedAgentProvider: the process and directory from launch, the
 * callback and proxy once the agent connects, and flags for whether it was handed out or failed
 * unused.
 */
using System.Diagnostics;
using MelriVik.GoCurrent.Client.Common.Packages;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class IsolatedAgentInfo
    {
        public bool Used { get; set; }
        public bool Error { get; set; }
        public Process Process { get; set; }
        public IIsolatedAgentCallback Callback { get; set; }
        
        public IsolatedAgentRedirectProxy RedirectProxy { get; set; }
        public string Dir { get; set; }
    }
}

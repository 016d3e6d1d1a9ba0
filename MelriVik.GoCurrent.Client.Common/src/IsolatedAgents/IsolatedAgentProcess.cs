/*
 * Pairs a started agent process with a task that completes with its exit code.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class IsolatedAgentProcess
    {
        public Process Process { get; set; }
        
        public Task Task { get; set; }
    }
}

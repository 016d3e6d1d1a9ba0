/*
 * Receives the service's duplex callbacks and runs the requested package command, sending
 * progress, the report and logs back over the same channel through the shared TaskQueue. The
 * TaskQueue also carries the log messages from ServiceLogAdapter. The process ends inside Install
 * through Environment.Exit. Executed is the flag that IsolatedAgentProcess polls to shut the
 * process down.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using MelriVik.Libraries.Logger;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.GoCurrent.Client.Agent
{
    /// <summary>
    /// Multiple concurrency lets Cancel be dispatched while Install is still blocked waiting on its
    /// command; a duplex callback takes this from CallbackBehavior.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class IsolatedAgentCallback : IIsolatedAgentCallback
    {
        private readonly TaskQueue _taskQueue;
        private IIsolatedAgentContract _channel;
        /// <summary>
        /// Volatile because Cancel runs on another dispatch thread while Install holds the agent,
        /// so Cancel must see the newest instance or null.
        /// </summary>
        private volatile PackageAgent _currentPackageAgent;

        public bool Executed { get; private set; }

        public IsolatedAgentCallback(TaskQueue taskQueue)
        {
            _taskQueue = taskQueue;
        }

        /// <summary>
        /// Must be called before any callback arrives, because progress and report sends read
        /// _channel.
        /// </summary>
        public void SetChannel(IIsolatedAgentContract channel)
        {
            _channel = channel;
        }

        public void Cancel()
        {
            _currentPackageAgent?.Stop();
        }

        public void Install(PackageContext packageContext, CommandType commandType, AgentPayload payload)
        {
            try
            {
                _currentPackageAgent = new PackageAgent();
                // Each progress event is queued as its own send task, so the package agent does
                // not wait for the pipe.
                _currentPackageAgent.PackageProgress += progress =>
                {
                    _taskQueue.Enqueue(token => Task.Run(() => { _channel.PackageProgress(progress); }, token));
                };

                var taskCommand =_currentPackageAgent.Execute(packageContext, 
                                                                commandType, 
                                                                payload, 
                                                                default);
                taskCommand.Wait();

                Log.Instance.Debug("Reporting back to GC client.");
                // taskCommand has already completed here, so reading Result does not block.
                var task = _taskQueue.Enqueue(token => Task.Run(() => { _channel.InstallReport(taskCommand.Result); }, token));
                // Waits until the report is sent; a report that cannot be sent ends in exit code 20.
                task.Wait();
                Log.Instance.Debug("Reported.");
                Executed = true;
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                Environment.Exit(20);
            }
            finally
            {
                _currentPackageAgent=null;
            }
        }

        /// <summary>
        /// Sets Executed as well, so a test call also ends the process through the polling loop in
        /// IsolatedAgentProcess.
        /// </summary>
        public string TestSimulation(string value)
        {
            Executed = true;
            return $"From Agent: {value}";
        }
    }
}

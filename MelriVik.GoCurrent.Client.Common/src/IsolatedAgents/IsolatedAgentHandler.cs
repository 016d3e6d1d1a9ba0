/*
 * Drives one command on an agent process that has already connected through the named-pipe
 * service. Execute sends Install over the agent's callback channel and then blocks the calling
 * thread, polling every 200 ms until the redirect proxy holds the report that the service stores
 * on InstallReport. The task it returns is therefore already complete. Progress from the agent is
 * relayed through the proxy to this handler's PackageProgress event. Dispose removes the agent's
 * directory unless the process failed or the report was an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class IsolatedAgentHandler : IPackageAgentHandler
    {
        private readonly Process _process;
        private readonly IIsolatedAgentCallback _callback;
        private readonly IsolatedAgentRedirectProxy _redirectProxy;
        private readonly string _dir;

        public event PackageEvents.PackageProgressHandler PackageProgress;

        private bool _isError;
        
        /// <summary>
        /// The handler subscribes to the proxy at construction, so any progress raised from then on
        /// is forwarded to its own subscribers.
        /// </summary>
        public IsolatedAgentHandler(Process process, IIsolatedAgentCallback callback, IsolatedAgentRedirectProxy redirectProxy, string dir)
        {
            _process = process;
            _callback = callback;
            _redirectProxy = redirectProxy;
            _dir = dir;
            redirectProxy.OnPackageProgress += RedirectProxyOnOnPackageProgress;
        }

        private void RedirectProxyOnOnPackageProgress(PackageProgress progress)
        {
            PackageProgress?.Invoke(progress);
        }

        public void Dispose()
        {
            // The directory is deleted when the process is still running or exited with 0,
            // provided the report was not an error. A nonzero exit or an error report leaves the
            // directory and its logs on disk. The process itself is not stopped here.
            if (_process.HasExited && _process.ExitCode == 0 || !_process.HasExited)
            {
                if (!_isError && Directory.Exists(_dir))
                {
                    try
                    {
                        Directory.Delete(_dir,true);
                    }
                    catch (Exception e)
                    {
                        Log.Instance.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// The token does not abort the wait directly. It triggers one Cancel request and a
        /// 60-second grace period, after which the process is killed.
        /// </summary>
        public Task<OperationReport> Execute(PackageContext packageContext, CommandType commandType, AgentPayload payload, CancellationToken cancellationToken = new CancellationToken())
        {
            _callback.Install(packageContext, commandType, payload);

            var cancelCalled = false;
            CancellationTokenSource cancelTimeout = null;
            try
            {
                // The loop ends only when a report arrives, when CheckProcessRunningOrThrow
                // throws, or when the cancel timeout kills the process.
                while (_redirectProxy.Report == null)
                {
                    CheckProcessRunningOrThrow();
                    Thread.Sleep(200);
                    // Cancel is sent only once, and cancelCalled routes later iterations to the
                    // timeout branch. A failed send is only logged, so the timeout still applies.
                    if (!cancelCalled && cancellationToken.IsCancellationRequested)
                    {
                        cancelCalled = true;
                        try
                        {
                            _callback.Cancel();
                        }
                        catch (Exception e)
                        {
                            Log.Instance.Error(e,"Failed to send Cancel to isolated agent.");
                        }
                        // Timing starts at the first cancel. For example, cancelled at t=10 s with
                        // still no report at t=70 s, the next iteration kills the agent and
                        // throws.
                        cancelTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    }
                    else if (cancelCalled)
                    {
                        CheckProcessRunningOrThrow();
                        if (cancelTimeout?.IsCancellationRequested == true)
                        {
                            _process.Kill();
                            throw new GoCurrentException("Package did not stop within the cancel timeout, process killed.");
                        }
                    }
                }
            }
            finally
            {
                cancelTimeout?.Dispose();
            }

            // Recorded so that Dispose keeps the directory after an error report.
            _isError = _redirectProxy.Report.IsError;

            return Task.FromResult(_redirectProxy.Report);
        }

        /// <summary>
        /// Sends a test string to the agent over the callback channel and returns the agent's
        /// answer.
        /// </summary>
        public string TestSimulation(string value)
        {
            return _callback.TestSimulation(value);
        }

        private void CheckProcessRunningOrThrow()
        {
            // A nonzero exit fails at once, before any wait for a late report, and the message
            // points to the logs in _dir.
            if (_process.HasExited && _process.ExitCode != 0)
            {
                Log.Instance.Error($"Isolated process stopped unexpectedly with exit code: {_process.ExitCode}.");
                throw new GoCurrentException($"Isolated process stopped unexpectedly with exit code: {_process.ExitCode}. For further information, see logs in {_dir} and Windows Event viewer.");
            }

            // The agent exits only after sending its report, so an exit without one is an error
            // once the report has had time to arrive.
            if (_process.HasExited && !SpinWait.SpinUntil(() => _redirectProxy.Report != null, TimeSpan.FromSeconds(5)))
            {
                throw new GoCurrentException($"Isolated process exited without a report. For further information, see logs in {_dir}.");
            }
        }
    }
}

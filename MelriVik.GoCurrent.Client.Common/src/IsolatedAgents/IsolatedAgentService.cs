/*
 * Implements the named-pipe service that agent processes call, as one instance serving calls
 * concurrently. Each WCF session belongs to one agent. Authenticate creates a redirect proxy for
 * the given pid and returns the provider's secret, and Ready captures the session's callback
 * channel and raises AgentConnected. Later PackageProgress and InstallReport calls go to that
 * session's proxy and fail with InvalidProgramException for sessions that did not authenticate.
 * Log calls from such sessions are still written, with pid -1.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class IsolatedAgentService : IIsolatedAgentContract
    {
        private readonly string _secret;
        /// <summary>
        /// Maps a WCF session id to its agent's proxy. The dictionary is concurrent because calls
        /// from different agents run in parallel.
        /// </summary>
        private readonly ConcurrentDictionary<string, IsolatedAgentRedirectProxy> _sessionToRedirectProxies = new ConcurrentDictionary<string, IsolatedAgentRedirectProxy>();

        public delegate void AgentConnectedHandler(AgentConnectedArgs args);

        public event AgentConnectedHandler AgentConnected;

        public IsolatedAgentService(string secret)
        {
            this._secret = secret;
        }

        /// <inheritdoc />
        public string Authenticate(int pid)
        {
            var sessionId = OperationContext.Current.SessionId;
            if (sessionId == null)
            {
                throw new InvalidProgramException();
            }

            Libraries.Logger.Log.Instance.Debug($"Process {pid} authenticated with: {sessionId}");
            var redirectProxy = new IsolatedAgentRedirectProxy(pid);
            // A second Authenticate in the same session replaces the proxy with a new one.
            _sessionToRedirectProxies[sessionId] = redirectProxy;
            return _secret;

        }

        /// <inheritdoc />
        public void Ready()
        {
            var sessionId = OperationContext.Current.SessionId;
            if (sessionId == null)
            {
                throw new InvalidProgramException();
            }
            var callback = OperationContext.Current.GetCallbackChannel<IIsolatedAgentCallback>();
            // The event is raised on a thread-pool task, so this one-way call returns without
            // running the provider's handler. The session must have authenticated, or the
            // dictionary lookup throws inside that task.
            Task.Run(() => AgentConnected?.Invoke(new AgentConnectedArgs(_sessionToRedirectProxies[sessionId].Pid,callback,_sessionToRedirectProxies[sessionId])));
        }

        /// <inheritdoc />
        public void Log(string message, Exception exception, LogLevel logLevel)
        {
            try
            {
                var pid = GetPid();
                // With pid 4312, "Installing" becomes "/Agent(4312): Installing". A null message
                // stays null, and an unknown session gives pid -1.
                message = message == null ? null : $"/Agent({pid}): " + message;

                if (exception == null)
                {
                    Libraries.Logger.Log.Instance.Write(message, logLevel);
                }
                else
                {
                    Libraries.Logger.Log.Instance.Write(message, exception, logLevel);
                }
            }
            catch (Exception e)
            {
                Libraries.Logger.Log.Instance.Error(e, "Log received.");
                // Rethrows so the failure also reaches the WCF call after being logged.
                throw;
            }
        }

        /// <inheritdoc />
        public void PackageProgress(global::Client.Common.Agent.Models.PackageProgress progress)
        {
            GetRedirectProxy().PackageProgress(progress);
        }

        /// <inheritdoc />
        public void InstallReport(OperationReport report)
        {
            try
            {
                Libraries.Logger.Log.Instance.Debug("Report received from isolated agent.");
                // Setting Report is what ends the polling loop in IsolatedAgentHandler.Execute.
                GetRedirectProxy().Report = report;
            }
            catch (Exception e)
            {
                Libraries.Logger.Log.Instance.Error(e, "InstallReport received.");
                throw;
            }
        }

        private IsolatedAgentRedirectProxy GetRedirectProxy()
        {
            var sessionId = OperationContext.Current.SessionId;
            
            if (string.IsNullOrWhiteSpace(sessionId) || !_sessionToRedirectProxies.ContainsKey(sessionId))
            {
                throw new InvalidProgramException();
            }

            return _sessionToRedirectProxies[sessionId];
        }

        /// <summary>
        /// Returns -1 instead of throwing, so log lines from unauthenticated sessions are still
        /// written.
        /// </summary>
        private int GetPid()
        {
            var sessionId = OperationContext.Current.SessionId;
            
            if (sessionId == null)
            {
                return -1;
            }
            
            if (_sessionToRedirectProxies.ContainsKey(sessionId))
            {
                return _sessionToRedirectProxies[sessionId].Pid;
            }

            return -1;
        }
    }

    /// <summary>
    /// Carries what IsolatedAgentProvider needs to make a connected agent usable: its pid, callback
    /// channel and proxy.
    /// </summary>
    public class AgentConnectedArgs
    {
        public int Pid { get; }

        public IIsolatedAgentCallback Callback { get; }
        
        public IsolatedAgentRedirectProxy RedirectProxy { get; }

        public AgentConnectedArgs(int pid, IIsolatedAgentCallback callback, IsolatedAgentRedirectProxy redirectProxy)
        {
            Pid = pid;
            Callback = callback;
            RedirectProxy = redirectProxy;
        }
    }
}

/*
 * Connects this process to the service that launched it, proves its identity, and then waits for
 * work. Start opens a duplex named-pipe channel to GO- plus the given name, with the callback as
 * the receiving instance. It hands the channel to the callback, authenticates, and signals Ready.
 * After that it redirects all logging over the channel and polls every 400 ms. The process exits
 * with 0 once the callback reports that it executed, and with 3 if the parent process has gone.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MelriVik.Libraries.Logger;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.ClientsNew;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.GoCurrent.Client.Agent
{
    public class IsolatedAgentProcess
    {
        private readonly string _name;
        private readonly string _token;
        private readonly int _parentPid;
        private readonly IsolatedAgentCallback _isolatedCallback;
        private readonly TaskQueue _taskQueue;
        
        public IsolatedAgentProcess(string name, string token, int parentPid)
        {
            _name = name;
            _token = token;
            _parentPid = parentPid;
            _taskQueue = new TaskQueue();
            _isolatedCallback = new IsolatedAgentCallback(_taskQueue);
        }

        public void Start()
        {
            IChannelWrapper<IIsolatedAgentContract> channel = null;
            try
            {
                channel = ContractsRegistrations.RegisterContracts().Create<IIsolatedAgentContract>("localhost", 0, false, null, new ClientCreationOptions
                {
                    ServiceNameOverwrite = "GO-" + _name,
                    Instance = _isolatedCallback
                });

                // The channel is handed to the callback before Authenticate and Ready, so a
                // callback that arrives right after Ready can already send back.
                _isolatedCallback.SetChannel(channel.Channel);
                Authenticate(channel.Channel);
                Log.Instance.Info("Authenticated...");
                channel.Channel.Ready();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Could not authenticate.");
                Environment.Exit(IsolatedAgentProvider.FallbackExitCode);
            }

            // Logging switches to the channel only after authentication has passed; earlier
            // messages, including the failure message, use the adapter set before.
            Log.SetLogAdapter(new ServiceLogAdapter(channel, _taskQueue));
            
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            Log.Instance.Info($"Isolated agent starting (PID: {proc.Id})...");
            // GetProcessById throws if the parent has already exited. That exception leaves Start
            // and is logged by Program.
            var parent = System.Diagnostics.Process.GetProcessById(_parentPid);
            while (true)
            {
                Thread.Sleep(400);
                if (_isolatedCallback.Executed)
                {
                    Log.Instance.Info("Agent has executed, shutting down.");
                    Environment.Exit(0);
                }
                if (parent.HasExited)
                {
                    Environment.Exit(3);
                }
            }
        }

        private void Authenticate(IIsolatedAgentContract channel)
        {
            // The service returns a secret for this process ID. Its SHA-1 hash, Base64-encoded,
            // must equal the token given on the command line exactly, as an ordinal,
            // case-sensitive comparison. A mismatch exits with code 10, and Ready is then never
            // called.
            var secret = channel.Authenticate(Process.GetCurrentProcess().Id);
            var sha = new SHA1CryptoServiceProvider();
            var hashed =Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)));
            if (_token != hashed)
            {
                Log.Instance.Info("Authentication failed.");
                Environment.Exit(10);
            }
        }
    }
}

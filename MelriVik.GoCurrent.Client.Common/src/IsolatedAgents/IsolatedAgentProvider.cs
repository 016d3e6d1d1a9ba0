/*
 * Keeps a pool of agent processes ready for package commands and hands them out as handlers. Start
 * opens a named-pipe WCF host backed by IsolatedAgentService, then launches agents up to a
 * concurrency limit. Each agent connects back, and OnAgentConnected queues it and signals the
 * ready semaphore that GetAgent waits on. Each agent handed out frees a start slot and triggers
 * another launch until the requested count has been started. If the host cannot open, or an agent
 * exits with FallbackExitCode, the provider switches to fallback mode and GetAgent returns
 * file-based FallbackAgentHandler instances instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.Libraries.Logger;
using Microsoft.Win32.SafeHandles;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class IsolatedAgentProvider : IDisposable
    {
        public const string NamedPipePrefix = "GO-";
        /// <summary>
        /// An agent exiting with this code switches the provider into fallback mode (see
        /// ProcessOnExited).
        /// </summary>
        public const int FallbackExitCode = 100;
        /// <summary>
        /// Keyed by process id. StartAgent adds the entries and OnAgentConnected fills in the
        /// callback and proxy.
        /// </summary>
        private readonly ConcurrentDictionary<int, IsolatedAgentInfo> _agents = new ConcurrentDictionary<int, IsolatedAgentInfo>();
        /// <summary>
        /// Holds connected agents, and unused agents that failed, in the order they became
        /// available. Each enqueue is matched by one release of _agentReadySemaphore.
        /// </summary>
        private readonly ConcurrentQueue<IsolatedAgentInfo> _agentReadyQueue = new ConcurrentQueue<IsolatedAgentInfo>();
        /// <summary>
        /// A random name per provider, so each provider listens on its own endpoint under the GO-
        /// prefix.
        /// </summary>
        private readonly string _pipeName = Guid.NewGuid().ToString();
        /// <summary>
        /// Returned to agents by IsolatedAgentService.Authenticate; agents get only _token on their
        /// command line.
        /// </summary>
        private readonly string _secret = Guid.NewGuid().ToString();
        private readonly string _token;
        /// <summary>
        /// Slots for agents that have been started but not yet handed out. StartAgents takes a slot
        /// without waiting and GetAgent gives it back.
        /// </summary>
        private readonly SemaphoreSlim _createSemaphore;
        /// <summary>
        /// Counts agents ready to be taken and starts at zero.
        /// </summary>
        private readonly SemaphoreSlim _agentReadySemaphore;
        private IsolatedAgentService _service;
        private IDisposable _serviceHost;
        /// <summary>
        /// _agentsNeeded is the total to launch, _agentsStarted is how many have been launched, and
        /// _agentsUsed is how many GetAgent has handed out.
        /// </summary>
        private int _agentsNeeded;
        private int _agentsStarted;
        private int _agentsUsed;
        private bool _fallbackMode;
        private bool _disposing;

        public IsolatedAgentProvider(int count, int maxConcurrent)
        {
            _agentsNeeded = count;
            _createSemaphore = new SemaphoreSlim(maxConcurrent,maxConcurrent);
            _agentReadySemaphore = new SemaphoreSlim(0, maxConcurrent);
            
            var sha1Hash = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            // Base64 of the SHA-1 hash of the secret's UTF-8 bytes, passed to each agent as
            // --token.
            _token = Convert.ToBase64String(sha1Hash.ComputeHash(Encoding.UTF8.GetBytes(_secret)));
        }

        /// <summary>
        /// Raises the target total. New agents start only while free slots remain; the rest start
        /// as agents are taken.
        /// </summary>
        public void IncreaseAgentCount(int count)
        {
            _agentsNeeded += count;
            StartAgents();
        }
        
        public void Start()
        {
            _service = new IsolatedAgentService(_secret);
            // The handler is subscribed before any agent is launched, so no Ready call is raised
            // without a listener.
            _service.AgentConnected += OnAgentConnected;

            try
            {
                OpenServiceHost();
            }
            catch (Exception e)
            {
                // Where no named-pipe host can be opened (no WCF server in this runtime), every
                // agent runs in fallback mode.
                Log.Instance.Error(e, "Could not open the isolated agent host.");
                _fallbackMode = true;
                Log.Instance.Info("Activating agent fallback mode.");
                // No agents are launched in fallback mode; GetAgent hands out fallback handlers
                // from the start.
                return;
            }
            
            StartAgents();
        }

        /// <summary>
        /// NoInlining keeps the WCF types used here out of Start's own compilation, so a failure to
        /// load them is thrown inside Start's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenServiceHost()
        {
            var sh = WcfUtil.GetServiceHostPipe(typeof(IIsolatedAgentContract), _service, NamedPipePrefix + _pipeName);
            // The host gets 10 seconds to open; a timeout throws into Start's catch.
            sh.Open(new TimeSpan(0,0,10));
            _serviceHost = sh;
        }

        private void OnAgentConnected(AgentConnectedArgs args)
        {
            // Requires that StartAgent has already recorded this pid, since the indexer throws for
            // an unknown key.
            _agents[args.Pid].Callback = args.Callback;
            _agents[args.Pid].RedirectProxy = args.RedirectProxy;
            _agentReadyQueue.Enqueue(_agents[args.Pid]);
            // One release per queued agent lets exactly one waiting GetAgent proceed with it.
            _agentReadySemaphore.Release();
        }

        /// <summary>
        /// Launches the agent executable found beside this assembly, in dir, or in a new temporary
        /// directory when dir is null. For arguments {name: p, token: t} the command line is
        /// --parent &lt;this pid&gt; --directory "&lt;dir&gt;" --name "p" --token "t". Throws
        /// InvalidProgramException when the executable is absent.
        /// </summary>
        public static IsolatedAgentProcess StartAgentProcess(Dictionary<string, string> arguments = null, 
            EventHandler exitHandler = null, string dir = null)
        {
            if (arguments == null)
            {
                arguments = new Dictionary<string, string>();
            }
            
            var agentExe = Path.Combine(GetAssemblyDirectory(), "MelriVik.UpdateService.Client.Agent.exe");

            if (!File.Exists(agentExe))
            {
                throw new InvalidProgramException("Could not located isolated process executable.");
            }
            
            var parent = Process.GetCurrentProcess().Id;

            if (dir == null)
            {
                dir = Constants.TempDir("agent" + Path.GetRandomFileName());
            }
            
            var argumentsString = string.Join(" ", arguments.Select(pair => "--" + pair.Key + " \"" + pair.Value + "\""));
            // Used only for the debug log line below.
            var agentArgsString = string.Join(", ", arguments.Select(pair => pair.Key + ": \"" + pair.Value + "\""));
            var taskCompletionSource = new TaskCompletionSource<int>();
            var process = new Process
            {
                EnableRaisingEvents = true,
                StartInfo =
                {
                    Arguments = $"--parent {parent} --directory \"{dir}\" {argumentsString}",
                    FileName = agentExe,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };
            // Completes the returned task with the exit code; this depends on EnableRaisingEvents
            // being set above.
            process.Exited += (sender, args) => taskCompletionSource.SetResult(process.ExitCode);
            if (exitHandler != null)
            {
                process.Exited += exitHandler;
            }
            try
            {
                process.Start();
            }
            catch (Win32Exception)
            {
                // The exe cannot be started directly where there is no .NET Framework (Linux): its
                // Main then runs inside PowerShell 7 (pwsh, found through PATH).
                var agentArgs = new List<string> { "--parent", parent.ToString(), "--directory", dir };
                // The same arguments as separate strings, because each one is quoted on its own
                // inside the PowerShell command.
                agentArgs.AddRange(arguments.SelectMany(pair => new[] { "--" + pair.Key, pair.Value }));
                process.StartInfo.FileName = "pwsh";
                // Each value goes in single quotes with embedded quotes doubled, which is
                // PowerShell's literal-string escape. The leading comma wraps the string[] in a
                // one-element array, so Invoke passes it as Main's single parameter.
                process.StartInfo.Arguments = "-NoProfile -NonInteractive -Command \"[Reflection.Assembly]::LoadFrom('" + agentExe.Replace("'", "''") +
                    "').EntryPoint.Invoke($null, (,[string[]]@(" + string.Join(",", agentArgs.Select(a => "'" + a.Replace("'", "''") + "'")) + ")))\"";
                process.Start();
            }
            Log.Instance.Debug($"Started isolated process: {agentArgsString}, parent: {parent}, pid: {process.Id}, directory: {dir}");
            return new IsolatedAgentProcess
            {
                Process = process,
                Task = taskCompletionSource.Task
            };
        }
        
        /// <summary>
        /// Records the process under its pid, which OnAgentConnected and ProcessOnExited look up.
        /// AddOrUpdate replaces any earlier entry with the same pid.
        /// </summary>
        public void StartAgent()
        {
            var dir = Constants.TempDir("agent-" + Path.GetRandomFileName());
            var proc = StartAgentProcess(new Dictionary<string, string>
            {
                {"name", _pipeName},
                {"token", _token}
            }, ProcessOnExited, dir);
            
            var info = new IsolatedAgentInfo
            {
                Process = proc.Process,
                Dir = dir
            };

            _agents.AddOrUpdate(proc.Process.Id, 
                id => info, 
                (id, infoOld) => info);
        }

        private void ProcessOnExited(object sender, EventArgs e)
        {
            // Exits caused by the kills in Dispose are not treated as agent failures.
            if (_disposing)
            {
                return;
            }
            var process = sender as Process;
            if (process != null)
            {
                Log.Instance.Info($"Process {process.Id} has exited with exit code: {process.ExitCode}");
                if (_agents.ContainsKey(process.Id))
                {
                    if (process.ExitCode == FallbackExitCode)
                    {
                        // Only the first fallback exit releases the ready semaphore. That wakes
                        // one GetAgent, which rechecks _fallbackMode and returns a fallback
                        // handler.
                        var fallbackWasInactive = _fallbackMode == false;
                        _fallbackMode = true;
                        if (fallbackWasInactive)
                        {
                            _agentReadySemaphore.Release();
                            Log.Instance.Info("Activating agent fallback mode.");   
                        }
                    }
                    else if (process.ExitCode != 0 && _agents[process.Id].Used == false)
                    {
                        Log.Instance.Info("Unused agent failed.");
                        _agents[process.Id].Error = true;
                        _agentReadyQueue.Enqueue(_agents[process.Id]);
                        _agentReadySemaphore.Release();
                    }
                }
            }
        }

        private void StartAgents()
        {
            // Wait(0) takes a slot without blocking. For example, with count 5 and maxConcurrent
            // 2, two agents start here and one more after each GetAgent, until five have started.
            while (_fallbackMode == false && _agentsStarted < _agentsNeeded && _createSemaphore.Wait(0))
            {
                _agentsStarted++;
                StartAgent();
            }
        }
        public async Task<IPackageAgentHandler> GetAgent()
        {
            // At most _agentsNeeded agents can be taken; IncreaseAgentCount raises that limit.
            if (_agentsUsed == _agentsNeeded)
            {
                throw new InvalidProgramException("Too many agents being used.");
            }

            if (_fallbackMode)
            {
                return new FallbackAgentHandler();
            }
            
            const int timeout = 20000;
            // Waits up to 20 s for an agent that has either connected or failed unused.
            var agentAvailable = await _agentReadySemaphore.WaitAsync(timeout);
            if (!agentAvailable)
            {
                throw new GoCurrentException("No agent provided, aborting.");
            }
            // Rechecked because a fallback exit releases the semaphore without queuing an agent.
            if (_fallbackMode == true)
            {
                return new FallbackAgentHandler();
            }
            
            // The taken agent stops counting against the start limit, so StartAgents below can
            // launch a replacement.
            _createSemaphore.Release();
            _agentsUsed++;
            _agentReadyQueue.TryDequeue(out var agentInfo);

            if (agentInfo.Error)
            {
                throw new GoCurrentException($"Error starting isolated process (exit code {agentInfo.Process.ExitCode}).");
            }
            
            // Marked as used so a later nonzero exit is not reported as an unused-agent failure.
            agentInfo.Used = true;
            
            StartAgents();
            return new IsolatedAgentHandler(agentInfo.Process, agentInfo.Callback, agentInfo.RedirectProxy, agentInfo.Dir);
        }
        private static string GetAssemblyDirectory()
        {
            // CodeBase is a file URI with escaped characters. Unescaping its path turns, for
            // example, %20 back into a space before the directory is taken.
            var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var path = Uri.UnescapeDataString(uriBuilder.Path);
            return Path.GetDirectoryName(path);
        }

        public void Dispose()
        {
            // Set first so ProcessOnExited ignores the exits caused by the kills below; each agent
            // killed is also marked as used.
            _disposing = true;
            foreach (var agent in _agents.Values)
            {
                if (agent.Process.HasExited == false)
                {
                    try
                    {
                        agent.Used = true;
                        agent.Process.Kill();
                    }
                    catch (Exception e)
                    {
                        Log.Instance.Error(e);
                    }
                }
            }

            _serviceHost?.Dispose();
        }
    }
}

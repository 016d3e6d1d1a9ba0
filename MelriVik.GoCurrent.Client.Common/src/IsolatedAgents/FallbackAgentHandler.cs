/*
 * Runs one package command in a separate agent process that has no pipe connection, exchanging
 * data through files instead. Execute writes the context, cache, command and payload as
 * Execute.json into a fresh temporary directory. It then starts the agent with only that
 * directory, waits for the process to exit and reads the OperationReport from Result.json. Dispose
 * stops a process that is still running and removes the directory only after a clean run, so its
 * files stay on disk after a failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Client.Common.Agent.Models;
using MelriVik.GoCurrent.Client.Common.Models;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.AppData;
using MelriVik.GoCurrent.Common.Exceptions;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Client.Common.IsolatedAgents
{
    public class FallbackAgentHandler : IPackageAgentHandler
    {
        public const string ExecuteFilename = "Execute.json";
        public const string ResultFilename = "Result.json";
        public event PackageEvents.PackageProgressHandler PackageProgress;
        /// <summary>
        /// Taken from the report's IsError, so Dispose keeps the directory when the agent reported
        /// an error.
        /// </summary>
        private bool _isError;
        private string _dir;
        private Process _process;

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                try
                {
                    _process.Kill();
                    // WaitForExit after Kill ensures the process has exited before ExitCode is
                    // read in the check below.
                    _process.WaitForExit();
                }
                catch (Exception e)
                {
                    MelriVik.Libraries.Logger.Log.Instance.Error(e,"While killing fallback process.");
                }
            }
            
            // The directory is deleted only when the exit code was 0 and the report was not an
            // error. If Execute never ran, ?? yields 0 and the null _dir makes Directory.Exists
            // false, so nothing is deleted.
            if ((_process?.ExitCode ?? 0) == 0 && !_isError && Directory.Exists(_dir))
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

            _process?.Dispose();
        }   

        public async Task<OperationReport> Execute(PackageContext packageContext, CommandType commandType, AgentPayload payload, CancellationToken cancellationToken = new CancellationToken())
        {
            var message = new FallbackAgentExecuteMessage
            {
                Cache = packageContext.Cache, PackageContext = packageContext, CommandType = commandType, Payload = payload
            };
            _dir = Constants.TempDir("agent-" + Path.GetRandomFileName());
            JsonData<FallbackAgentExecuteMessage>.SerializeToFile(message,Path.Combine(_dir,ExecuteFilename));
            // No pipe name or token is passed, so the agent only gets --parent and --directory.
            // The returned task completes with the exit code when the process exits.
            var process = IsolatedAgentProvider.StartAgentProcess(null, null, _dir);
            _process = process.Process;
            // Killing on cancellation completes the awaited exit task; if the killed agent left no
            // Result.json, the cancel surfaces as the GoCurrentException below. Kill on an already
            // exited process throws, and that is ignored. Disposing the registration removes the
            // callback once the report has been read.
            using (cancellationToken.Register(() =>
            {
                try
                {
                    _process.Kill();
                }
                catch
                {
                    // ignored
                }
            }))
            {
                await process.Task.ConfigureAwait(false);

                var resultFile = Path.Combine(_dir, ResultFilename);
                if (!File.Exists(resultFile))
                {
                    throw new GoCurrentException($"No results from fallback agent (exit code {_process.ExitCode})");
                }
                
                var report = JsonData<OperationReport>.DeserializeFromFile(resultFile);
                _isError = report.IsError;
                return report;
            }
        }
    }
    
    
    /// <summary>
    /// Shape of Execute.json, serialized through JsonData. Cache is taken from packageContext.Cache
    /// so it is written into the file next to the context.
    /// </summary>
    public class FallbackAgentExecuteMessage
    {
        public PackageContextCache Cache { get; set; }
        public PackageContext PackageContext { get; set; }
        public CommandType CommandType { get; set; }
        public AgentPayload Payload { get; set; }
    }
}

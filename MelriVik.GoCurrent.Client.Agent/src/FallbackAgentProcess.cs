/*
 * Runs one package command without a service connection, using files in a working directory. Start
 * reads the request from Execute.json, runs it through a PackageAgent and blocks until done, then
 * writes the report to Result.json in the same directory. Exceptions are not caught here; they go
 * to Program, which logs and rethrows them.
 */
using System.IO;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Client.Common.Packages;
using MelriVik.GoCurrent.Common.AppData;

namespace MelriVik.GoCurrent.Client.Agent
{
    public class FallbackAgentProcess
    {
        private readonly string _directory;

        public FallbackAgentProcess(string directory)
        {
            _directory = directory;
        }

        public void Start()
        {
            var executeFileName = Path.Combine(_directory, "Execute.json"); 
            var fallbackAgentExecuteMessage = JsonData<FallbackAgentExecuteMessage>.DeserializeFromFile(executeFileName, false, false);
            // The cache is stored beside the context in the message, so it is copied onto the
            // context before the agent sees it.
            fallbackAgentExecuteMessage.PackageContext.Cache = fallbackAgentExecuteMessage.Cache;
            var packageAgent = new PackageAgent();

            // Passing default gives the command no cancellation token, so it can only stop by
            // completing or throwing.
            var taskCommand = packageAgent.Execute(fallbackAgentExecuteMessage.PackageContext, 
                                             fallbackAgentExecuteMessage.CommandType, 
                                             fallbackAgentExecuteMessage.Payload, 
                                             default);
            taskCommand.Wait();
            var report = taskCommand.Result;
            
            var reportFileName = Path.Combine(_directory, "Result.json");
            JsonData<OperationReport>.SerializeToFile(report, reportFileName, true);
        }
    }
}

/*
 * Routes logging to the connected service while also writing each message to the local debug
 * output. Each remote write is queued on the TaskQueue shared with IsolatedAgentCallback, so
 * logging does not block on the pipe. If queueing throws, the global adapter switches to local
 * debug output for every later message.
 */
using System;
using System.Threading.Tasks;
using MelriVik.Libraries.Logger;
using MelriVik.GoCurrent.Client.Common.IsolatedAgents;
using MelriVik.GoCurrent.Common;
using MelriVik.GoCurrent.Common.Clients;
using MelriVik.GoCurrent.Common.Downloader;

namespace MelriVik.GoCurrent.Client.Agent
{
    internal class ServiceLogAdapter : ILogAdapter
    {
        private readonly IChannelWrapper<IIsolatedAgentContract> _service;
        private readonly TaskQueue _taskQueue;

        public LogLevel LogLevel => LogLevel.Debug;

        public ServiceLogAdapter(IChannelWrapper<IIsolatedAgentContract> service, TaskQueue taskQueue)
        {
            _service = service;
            _taskQueue = taskQueue;
        }

        public void Write(string message, LogLevel logLevel)
        {
            try
            {
                SODebug.WriteDbg(DebugLevel.Detail, message);
                // Only the queueing can fail inside this try. An exception from the remote Log
                // call happens inside the queued task and does not reach the catch.
                _taskQueue.Enqueue(token => Task.Run(() => { _service.Channel.Log(message, null, logLevel); }, token));
            }
            catch (Exception ex)
            {
                // The adapter is replaced before the error is logged, so that error goes to local
                // output rather than back into this failing adapter.
                Log.SetLogAdapter(new SODebugAdapter());
                Log.Instance.Error(ex, "LogCallback");
            }
        }

        public void Write(string message, Exception exception, LogLevel logLevel)
        {
            // For example, message x with exception text boom gives ERROR: x, a newline, then
            // ERROR: boom followed directly by the stack trace, with no separator between them.
            message = $"ERROR: {message}{Environment.NewLine}ERROR: {exception.Message}{exception.StackTrace}";
            Write(message, logLevel);
        }   
    }
}

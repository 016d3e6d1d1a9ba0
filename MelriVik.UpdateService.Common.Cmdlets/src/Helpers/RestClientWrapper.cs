/*
 * Runs a delegate synchronously inside the constructor and stores any thrown exception in
 * Exception instead of rethrowing it, so cmdlet code can check the outcome afterwards. The generic
 * subclass also keeps the result, which stays at its default when an exception was captured.
 */
using System;
using System.Threading.Tasks;

namespace MelriVik.UpdateService.Common.Cmdlets.Helpers
{
    public class RestClientWrapper
    {
        public Exception Exception { get; protected set; }

        protected RestClientWrapper()
        {

        }

        public RestClientWrapper(Func<Task> action)
        {
            try
            {
                // Task.Run moves the call onto the thread pool so that continuations do not need
                // the calling thread. GetResult rethrows the original exception rather than an
                // AggregateException.
                Task.Run(()=>action()).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Exception = e;
            }
        }
    }

    public class RestClientWrapper<TReturnType> : RestClientWrapper
    {
        public TReturnType Result { get; }

        public RestClientWrapper(Func<Task<TReturnType>> action)
        {
            try
            {
                Result = Task.Run(()=> action()).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Exception = e;
            }
        }

        /// <summary>
        /// Runs on the calling thread without Task.Run.
        /// </summary>
        public RestClientWrapper(Func<TReturnType> action)
        {
            try
            {
                Result = action();
            }
            catch (Exception e)
            {
                Exception = e;
            }
        }
    }
}

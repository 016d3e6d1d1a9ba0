/*
 * Wraps a typed channel so that callers pass expression trees to Execute, which an implementation
 * can inspect, and then close or dispose the wrapper.
 */
using System;
using System.Linq.Expressions;

namespace MelriVik.GoCurrent.Common.Clients
{
    public interface IChannelWrapper<TContract> : IDisposable where TContract : class
    {
        TContract Channel { get; }

        event EventHandler<Exception> ExceptionOccurred;

        void Close();

        void Execute(Expression<Action<TContract>> expression);

        /// <summary>
        /// Returns whatever the called operation returns.
        /// </summary>
        TReturnValue Execute<TReturnValue>(Expression<Func<TContract, TReturnValue>> expression);
    }
 }

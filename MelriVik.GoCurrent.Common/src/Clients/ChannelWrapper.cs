using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using MelriVik.Common.Utils.ExpressionExecuter;
using MelriVik.Libraries.Logger;

namespace MelriVik.GoCurrent.Common.Clients
{
    public class ChannelWrapper<TContract> : IChannelWrapper<TContract> where TContract : class
    {
        /// <summary>
        /// When true, Dispose leaves the channel open because something else owns it.
        /// </summary>
        private readonly bool _unmanaged;
        private readonly ChannelFactory<TContract> _channelFactory;
        private readonly Dictionary<string, string> _headers;

        private TContract _channel;
        public TContract Channel
        {
            get
            {
                // Only the factory constructor leaves _channel null here. After Close sets it to
                // null, a factory-built wrapper reopens on next use, but a wrapper built from a
                // channel would fail.
                if (_channel == null)
                {
                    _channel = _channelFactory.CreateChannel();
                }

                return _channel;
            }
        }

        private ICommunicationObject CommunicationObject => (ICommunicationObject) Channel;

        public event EventHandler<Exception> ExceptionOccurred;

        /// <param name="headers">Dictionary that will be printed as http headers</param>
        /// <param name="unmanaged">The channel should not be manged. This is used when the channel is stored somewhere elsewhere (e.g. in GoCurrent framework.)</param>
        public ChannelWrapper(TContract channel, Dictionary<string, string> headers = null, bool unmanaged = false)
        {
            _unmanaged = unmanaged;
            _channel = channel;
            _headers = headers;
        }

        public ChannelWrapper(ChannelFactory<TContract> channelFactory, Dictionary<string, string> headers = null)
        {
            _channelFactory = channelFactory;
            _headers = headers;
        }

        private void AddHeadersToRequest(Dictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }

            foreach (string key in headers.Keys)
            {
                var messageHeader = new MessageHeader<string>(headers[key]);
                // Every header is sent under the "GoCurrent" namespace, using the dictionary key
                // as its name.
                var untypedMessageHeader = messageHeader.GetUntypedHeader(key, "GoCurrent");
                // This must run inside an OperationContextScope for the channel; otherwise
                // OperationContext.Current may not be the context of this call.
                OperationContext.Current.OutgoingMessageHeaders.Add(untypedMessageHeader);
            }
        }

        public TReturnValue Execute<TReturnValue>(Expression<Func<TContract, TReturnValue>> expression)
        {
            OperationContextScope scope = null;
            try
            {
                // A scope is only created when headers are set, so calls without headers use
                // whatever operation context is already current.
                if (_headers != null)
                {
                    scope = new OperationContextScope((IContextChannel) Channel);
                    AddHeadersToRequest(_headers);
                }

                return ExpressionExecuter<TContract>.Execute(Channel, expression);
            }
            catch (Exception exception)
            {
                ExceptionOccurred?.Invoke(this, exception);
                // Subscribers are notified first, and then the original exception is rethrown
                // unchanged.
                throw;
            }
            finally
            {
                // Disposing the scope puts back the operation context that was current before,
                // even when the call fails.
                scope?.Dispose();
            }
        }

        public void Execute(Expression<Action<TContract>> expression)
        {
            OperationContextScope scope = null;
            try
            {
                if (_headers != null)
                {
                    scope = new OperationContextScope((IContextChannel) Channel);
                    AddHeadersToRequest(_headers);
                }

                ExpressionExecuter<TContract>.Execute(Channel, expression);
            }
            catch (Exception exception)
            {
                // Unlike the version that returns a value, this overload also logs the error
                // before notifying and rethrowing.
                Log.Instance.Error(exception);
                ExceptionOccurred?.Invoke(this, exception);
                throw;
            }
            finally
            {
                scope?.Dispose();
            }
        }

        public void Close()
        {
            if (_channel == null)
            {
                return;
            }

            if (CommunicationObject == null || CommunicationObject.State == CommunicationState.Closed)
            {
                return;
            }

            bool closed = false;
            try
            {
                // A faulted channel cannot be closed. Returning here leaves closed false, so the
                // finally block aborts it.
                if (CommunicationObject.State == CommunicationState.Faulted)
                {
                    return;
                }

                CommunicationObject.Close();
                closed = true;
            }
            catch (CommunicationException exception)
            {
                // don't raise as this might be caused by closing the connection
                // a second time, which can happen by a second client retrieving 
                // the channel from cache while it's being closed 
                Log.Instance.Error(exception);
            }
            catch (TimeoutException exception)
            {
                // don't raise as this might be caused by closing the connection
                // a second time, which can happen by a second client retrieving 
                // the channel from cache while it's being closed 
                Log.Instance.Error(exception);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
            finally
            {
                // Abort frees the channel's resources without waiting. It covers the faulted and
                // failed-close cases.
                if (!closed)
                {
                    Abort();
                }

                // The channel is always cleared, so calling Close again returns at once.
                _channel = null;
            }
        }

        private void Abort()
        {
            if (_channel == null)
            {
                return;
            }

            try
            {
                CommunicationObject.Abort();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
            }
        }

        public void Dispose()
        {
            if (_unmanaged)
            {
                return;
            }

            Close();
            // The channel is closed by now, so the factory it came from has nothing left to wait for.
            _channelFactory?.Abort();
        }
    }
}

/*
 * Declares a factory that hands out wrapped channels for any service contract type and reports
 * faults through an exception event.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MelriVik.GoCurrent.Common.Clients
{
    public delegate void ExceptionHandler(Exception e);

    public interface IChannelFactory
    {
        event EventHandler<Exception> ExceptionOccurred;

        /// <summary>
        /// Headers default to null, so callers may omit them.
        /// </summary>
        IChannelWrapper<TContract> Create<TContract>(Dictionary<string, string> headers = null)
            where TContract : class;        
    }
}

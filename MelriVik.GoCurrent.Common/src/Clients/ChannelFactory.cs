/*
 * Creates channel wrappers for one fixed host and port through an injected contract factory. It
 * forwards every exception a wrapper raises to this factory's own ExceptionOccurred event, so a
 * single subscriber sees failures from every channel made here.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.GoCurrent.Common.Clients
{
    public class ChannelFactory : IChannelFactory
    {
        private readonly string _host;
        private readonly int _port;
        private readonly IContractFactory _contractFactory;

        public event EventHandler<Exception> ExceptionOccurred;

        public ChannelFactory(string host, int port, IContractFactory contractFactory)
        {
            _host = host;
            _port = port;
            _contractFactory = contractFactory;
        }

        public IChannelWrapper<TContract> Create<TContract>(Dictionary<string, string> headers = null) where TContract : class
        {
            IChannelWrapper<TContract> channel = _contractFactory.Create<TContract>(_host, _port, headers: headers);
            // The forwarded sender is the failing wrapper, not this factory, so subscribers can
            // tell which channel raised the exception.
            channel.ExceptionOccurred += (sender, exception) => { ExceptionOccurred?.Invoke(sender, exception); };
            return channel;
        }
    }
}

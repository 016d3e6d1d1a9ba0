/*
 * Checks how ChannelWrapper manages its channel. After Close, the wrapper builds a new channel
 * from the same factory, which stays open. Disposing the wrapper closes the factory. Ping is never
 * called, so nothing is sent to the endpoint address.
 */
using System.ServiceModel;
using MelriVik.GoCurrent.Common.Clients;
using Xunit;

namespace MelriVik.GoCurrent.Tests.Common;

public class ChannelWrapperTests
{
    [ServiceContract]
    public interface IPingContract
    {
        [OperationContract]
        string Ping();
    }

    [Fact]
    public void Dispose_ReleasesTheChannelFactory()
    {
        var factory = new ChannelFactory<IPingContract>(new BasicHttpBinding(), new EndpointAddress("http://localhost:1/Ping"));
        var wrapper = new ChannelWrapper<IPingContract>(factory);

        // A closed channel is built again from the factory.
        var first = wrapper.Channel;
        wrapper.Close();
        // A new channel object replaces the closed one.
        Assert.NotSame(first, wrapper.Channel);
        Assert.Equal(CommunicationState.Opened, factory.State);

        wrapper.Dispose();
        // Dispose closes the factory itself, not only the channel.
        Assert.Equal(CommunicationState.Closed, factory.State);
    }
}
